/*
 * Exercises the upwpm restore tool and the RaldeNix service against a package store kept in files
 * and against the machine registry. Each test instance makes a fresh temp folder whose "store"
 * subfolder becomes APPX_ROOT, so PackageManager reads and writes package folders and per-user
 * registration files there. Helpers build packages, profile registry entries and files. Tests then
 * call public ManageAppx members, call private Program and service members through reflection, or
 * run the tool as a mono child process. Dispose deletes the profile keys a test added, prunes
 * registry keys left empty and deletes the temp folder. Parallel runs are disabled, since the
 * environment variable and the registry are shared by the whole process.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using upwpm;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets its own folder with a package store (APPX_ROOT) in it.
    /// </summary>
    public class StoreAppTests : IDisposable
    {
        /// <summary>
        /// Registry path under HKLM that holds one subkey per profile SID; the trailing backslash
        /// lets a SID be appended directly.
        /// </summary>
        const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes; xUnit makes a new instance for each
        /// test, so every test gets its own folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "upwpm-" + Guid.NewGuid().ToString("N"));
        readonly string store;
        /// <summary>
        /// SIDs whose profile keys this test created, so that Dispose deletes exactly those and no
        /// other profile.
        /// </summary>
        readonly List<string> profileSids = new List<string>();

        public StoreAppTests()
        {
            store = Path.Combine(folder, "store");
            Directory.CreateDirectory(store);
            // Set before any test body runs; PackageManager reads it again on every call, so each
            // test sees only its own store.
            Environment.SetEnvironmentVariable("APPX_ROOT", store);
        }

        public void Dispose()
        {
            foreach (string sid in profileSids)
            {
                // The false argument keeps a key that is already gone from throwing.
                Registry.LocalMachine.DeleteSubKeyTree(ProfileList + sid, false);
            }
            // Pruning stops at the first key that still holds anything, so a ProfileList that
            // holds real profiles is kept.
            DeleteEmptyKeys(ProfileList.TrimEnd('\\'));
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Deletes the key of Mono's registry and the parents that the tests left empty.
        /// </summary>
        static void DeleteEmptyKeys(string path)
        {
            // Each pass cuts the path at its last backslash, so SOFTWARE\RendaTor\Edb is checked,
            // then SOFTWARE\RendaTor, and the loop stops at SOFTWARE, which has no backslash and
            // is never deleted.
            for (; path.Contains("\\"); path = path.Substring(0, path.LastIndexOf('\\')))
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    // A key that still has subkeys or values ends the walk, since every parent
                    // above it is then not empty either.
                    if (key != null && (key.SubKeyCount > 0 || key.ValueCount > 0))
                    {
                        return;
                    }
                }
                // Also reached when the key is missing (key null); the false argument keeps that
                // from throwing.
                Registry.LocalMachine.DeleteSubKey(path, false);
            }
        }

        /// <summary>
        /// The folder is named by the full name and gets a minimal manifest, which is all
        /// FindPackages checks for; the full name is also appended to each listed user's
        /// registration file.
        /// </summary>
        string AddPackage(string fullName, params string[] users)
        {
            string path = Path.Combine(store, fullName);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "AppxManifest.xml"), "<Package/>");
            foreach (string user in users)
            {
                // The registration file is named by the user's SID, or by the user name for the
                // current user, as PackageManager expects; File.ReadAllLines still splits these
                // "\n" endings.
                File.AppendAllText(Path.Combine(store, user), fullName + "\n");
            }
            return path;
        }

        /// <summary>
        /// Points the ProfileList entry for sid at a new folder under the test folder through
        /// ProfileImagePath, the value ManageAppx reads to find a profile.
        /// </summary>
        string AddProfile(string sid)
        {
            string profile = Path.Combine(folder, sid);
            Directory.CreateDirectory(profile);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProfileList + sid))
            {
                key.SetValue("ProfileImagePath", profile);
            }
            profileSids.Add(sid);
            return profile;
        }

        /// <summary>
        /// Creates the parent folders first, so a nested path can be written in one call.
        /// </summary>
        static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Reads a list in the XmlSerializer format of List&lt;PackageInfo&gt; that
        /// GetAppxPackagesBySid writes.
        /// </summary>
        static List<PackageInfo> ReadList(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (List<PackageInfo>)new XmlSerializer(typeof(List<PackageInfo>)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Finds the method by name alone, so the name must not be overloaded, or GetMethod throws
        /// AmbiguousMatchException; pass null as target for a static method.
        /// </summary>
        static object CallPrivate(Type type, object target, string method, params object[] args)
        {
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
        }

        static int RunUpwpm(params string[] args)
        {
            // The child process inherits APPX_ROOT from this process; arguments are joined with
            // spaces and not quoted, so none of them may contain a space.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(PackageInfo).Assembly.Location + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                // Fails the test instead of hanging when the tool does not exit within 60 seconds.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void UserRecordsThatUsersPackagesAndNothingForABadSid()
        {
            string foo = AddPackage("Foo.App_1.0.0.0_x64__abc", "S-1-5-21-10-20-30-1001");
            string bar = AddPackage("Bar.App_2.0.0.0_neutral__def", "S-1-5-21-10-20-30-1001");
            AddPackage("Other.App_1.0.0.0_x64__ghi", "S-1-5-21-10-20-30-1002");
            string list = Path.Combine(folder, "list.xml");

            Assert.Equal(0, RunUpwpm("-user", "S-1-5-21-10-20-30-1001", list));
            List<PackageInfo> packages = ReadList(list);
            // The order follows the lines of the user's registration file, and the package of SID
            // ...1002 is left out.
            Assert.Equal(new[] { "Foo.App_abc", "Bar.App_def" }, packages.Select(p => p.familyName));
            Assert.Equal(new[] { foo, bar }, packages.Select(p => p.path));

            string badList = Path.Combine(folder, "bad.xml");
            // The exit code is not checked; the list must not be written even though the store
            // itself would report no packages for an unknown SID and not fail.
            RunUpwpm("-user", "not-a-sid", badList);
            Assert.False(File.Exists(badList));
        }

        [Fact]
        public void LogonRegistrationWithoutServiceRegistersAndListsTheFailed()
        {
            // The middle entry points at a folder that is never created, so its registration must
            // fail while the entries before and after it still register.
            List<PackageInfo> recorded = new List<PackageInfo>
            {
                new PackageInfo { familyName = "Foo.App_abc", path = AddPackage("Foo.App_1.0.0.0_x64__abc") },
                new PackageInfo { familyName = "Gone.App_xyz", path = Path.Combine(store, "Gone.App_1.0.0.0_x64__xyz") },
                new PackageInfo { familyName = "Bar.App_def", path = AddPackage("Bar.App_2.0.0.0_neutral__def") },
            };
            // The failed entries are expected in a Migrate-AppxPackage-Fail file next to this
            // list.
            string list = Path.Combine(folder, "RendaTor", "Migrate-AppxPackage");
            Directory.CreateDirectory(Path.GetDirectoryName(list));
            using (FileStream stream = File.Create(list))
            {
                new XmlSerializer(typeof(List<PackageInfo>)).Serialize(stream, recorded);
            }

            CallPrivate(typeof(PackageInfo).Assembly.GetType("upwpm.Program"), null, "_ReadRegisterPackagesListFromFile", list);

            // Each successful registration appends its folder name to the current user's file, in
            // list order, so the missing package leaves no line there.
            Assert.Equal(new[] { "Foo.App_1.0.0.0_x64__abc", "Bar.App_2.0.0.0_neutral__def" },
                File.ReadAllLines(Path.Combine(store, Environment.UserName)));
            List<PackageInfo> failed = ReadList(Path.Combine(folder, "RendaTor", "Migrate-AppxPackage-Fail"));
            Assert.Equal("Gone.App_xyz", failed.Single().familyName);
            // installedfailed marks the entry whose registration failed.
            Assert.True(failed.Single().installedfailed);
        }

        [Fact]
        public void CurrentPackageVersionsMapToTheInstalledPathAndLeaveOutGoneFamilies()
        {
            string installed = AddPackage("Foo.App_2.0.0.0_x64__abc");
            List<PackageInfo> recorded = new List<PackageInfo>
            {
                new PackageInfo { familyName = "Foo.App_abc", path = Path.Combine(store, "Foo.App_1.0.0.0_x64__abc") },
                new PackageInfo { familyName = "Gone.App_xyz", path = Path.Combine(store, "Gone.App_1.0.0.0_x64__xyz") },
            };
            List<PackageInfo> current = new List<PackageInfo>();

            // With a null log the warning for Gone.App_xyz goes to the instance's log, which the
            // parameterless constructor leaves null, so it is written nowhere.
            new ManageAppx().GetCurrentPackageVersions(recorded, ref current, null);

            Assert.Equal("Foo.App_abc", current.Single().familyName);
            Assert.Equal(installed, current.Single().path);
        }

        [Fact]
        public void BackupThenRestorePutsSettingsFilesAndTilesBackIntoAnEmptiedProfile()
        {
            string sid = "S-1-5-21-10-20-30-2001";
            string profile = AddProfile(sid);
            AddPackage("Foo.App_1.0.0.0_x64__abc", sid);
            string local = Path.Combine(profile, "AppData", "Local");
            string app = Path.Combine(local, "Packages", "Foo.App_abc");
            Write(Path.Combine(app, "Settings", "settings.dat"), "settings");
            Write(Path.Combine(app, "LocalState", "sub", "state.txt"), "state");
            string db = Write(Path.Combine(local, "TileDataLayer", "Database", "vedatamodel.edb"), "tiles");
            // Built with backslashes like the paths the code under test joins.
            string backup = profile + @"\AppData\Local\RendaTor";
            // The list file below is opened with a FileStream, which does not create missing
            // folders.
            Directory.CreateDirectory(Path.Combine(local, "RendaTor"));

            ManageAppx man = new ManageAppx();
            // Besides writing the list, this keeps the packages and the SID in the instance for
            // the two backups that follow.
            Assert.Equal(0, man.GetAppxPackagesBySid(sid, backup + @"\Migrate-AppxPackage", null));
            man.BackupAppSettings2(sid, backup);
            // Copies each package folder to backup\Files\family without its top-level Settings,
            // which the next assert checks.
            man.BackupAppFiles2(backup);
            // With false as the last argument a failed copy would not be recorded in the registry.
            Assert.True(man.vedatamodelDbBackup(backup, db, false));
            Assert.False(Directory.Exists(Path.Combine(local, "RendaTor", "Files", "Foo.App_abc", "Settings")));
            // After this the restore is the only source of the files checked at the end.
            Directory.Delete(Path.Combine(local, "Packages"), true);
            Directory.Delete(Path.Combine(local, "TileDataLayer"), true);

            // A fresh instance shows that the restores need nothing kept from the backups, only
            // the folders under the profile's AppData\Local\RendaTor.
            man = new ManageAppx();
            man.RestoreAppSettings(sid);
            man.RestoreAppFiles(profile);
            // The service's tile restore is expected to return 0 on success.
            Assert.Equal(0u, RaldeNix.RendaTorStoreAppManagementService.RestoreTileDataLayer(local));

            Assert.Equal("settings", File.ReadAllText(Path.Combine(app, "Settings", "settings.dat")));
            // The nested sub folder shows the copy is recursive.
            Assert.Equal("state", File.ReadAllText(Path.Combine(app, "LocalState", "sub", "state.txt")));
            Assert.Equal("tiles", File.ReadAllText(db));
        }

        [Fact]
        public void PendingTileBackupIsDoneAtServiceStartAndForgotten()
        {
            // Neither this folder nor the database exists yet, so the first backup must fail.
            string backup = Path.Combine(folder, "backup");
            string db = Path.Combine(folder, "vedatamodel.edb");
            try
            {
                // With true as the last argument the failure records db under
                // HKLM\SOFTWARE\RendaTor\Edb, with the backup folder path as the value name.
                Assert.False(new ManageAppx().vedatamodelDbBackup(backup, db, true));
                Assert.Equal(db, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RendaTor\Edb", backup, null));

                File.WriteAllText(db, "tiles");
                // Runs the service's start-up step directly, now that the database exists.
                CallPrivate(typeof(RaldeNix.RendaTorStoreAppManagementService), new RaldeNix.RendaTorStoreAppManagementService(), "DoPendingTileBackups");

                Assert.Equal("tiles", File.ReadAllText(Path.Combine(backup, "TileDataLayer", "vedatamodel.edb")));
                // Once the pending backup is done, its registry value is expected to be removed.
                Assert.Null(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RendaTor\Edb", backup, null));
            }
            finally
            {
                // Runs even when an assert fails; CreateSubKey opens or creates the key so
                // DeleteValue can run before the empty keys are pruned.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\RendaTor\Edb"))
                {
                    key.DeleteValue(backup, false);
                }
                DeleteEmptyKeys(@"SOFTWARE\RendaTor\Edb");
            }
        }

        [Fact]
        public void TrayIconReturnsFromCreateAfterExitAlsoWhenExitCameFirstOrTheRestoreHadNothingToDo()
        {
            // Both runs share one thread: Mono's Windows Forms ticks timers on the first thread
            // of the process that runs a message loop.
            Thread tray = new Thread(() =>
            {
                // Exit comes before Create, so the first tick finds the flag set and Create must
                // still return.
                ManageAppxNotifyIcon first = new ManageAppxNotifyIcon();
                first.Exit();
                first.Create();

                ManageAppxNotifyIcon icon = new ManageAppxNotifyIcon();
                new Thread(() =>
                {
                    // Half a second in, the message loop of the second icon is running; the text
                    // change is taken up by the next tick before the exit.
                    Thread.Sleep(500);
                    icon.Text = "Updating Store App 1 of 2...";
                    icon.Exit();
                }).Start();
                icon.Create();
            });
            tray.Start();
            // Fails instead of hanging when either Create never returns.
            Assert.True(tray.Join(20000));

            // The restore calls Exit also when the service has nothing to register, and when
            // there is no service and the list cannot be read.
            FieldInfo trayIcon = typeof(PackageInfo).Assembly.GetType("upwpm.Program").GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Static);
            // The private volatile flag that Exit sets, read so that no message loop is needed to
            // see whether Exit was called.
            FieldInfo exit = typeof(ManageAppxNotifyIcon).GetField("exit", BindingFlags.NonPublic | BindingFlags.Instance);
            // Text that XmlSerializer cannot read as a list.
            string list = Write(Path.Combine(folder, "Migrate-AppxPackage"), "not a list");
            try
            {
                // Server end of the pipe the tool connects to.
                using (NamedPipeServerStream pipe = new NamedPipeServerStream("7a6c689a-c49b-4444-8f7e-c45fc3fd7cae"))
                {
                    // Acts as the service: reads the one request the tool sends, then answers
                    // Start and Done, so the run ends with nothing registered.
                    Thread service = new Thread(() =>
                    {
                        pipe.WaitForConnection();
                        RaldeNix.StreamString ss = new RaldeNix.StreamString(pipe);
                        ss.ReadString();
                        ss.WriteString("Start");
                        ss.WriteString("Done");
                    });
                    service.Start();
                    // A fresh icon, so its exit flag starts false.
                    trayIcon.SetValue(null, new ManageAppxNotifyIcon());
                    CallPrivate(trayIcon.DeclaringType, null, "ReadRegisterPackagesListFromFile", list, false);
                    Assert.True(service.Join(20000));
                    Assert.True((bool)exit.GetValue(trayIcon.GetValue(null)));
                }

                // The pipe is disposed by now, so this run finds no service.
                trayIcon.SetValue(null, new ManageAppxNotifyIcon());
                CallPrivate(trayIcon.DeclaringType, null, "ReadRegisterPackagesListFromFile", list, false);
                Assert.True((bool)exit.GetValue(trayIcon.GetValue(null)));
            }
            finally
            {
                // Clears the static field so the icon of this test stays out of later calls into
                // Program.
                trayIcon.SetValue(null, null);
            }
        }

        [Fact]
        public void PipeMessagesPassBetweenBothProgramsAndANegativeLengthOrAClosedStreamEndsTheRead()
        {
            // One stream carries a message written by each side and is read back in order, so both
            // StreamString classes must use the same framing.
            MemoryStream stream = new MemoryStream();
            new upwpm.StreamString(stream).WriteString("-user|S-1-5-21-1|file");
            new RaldeNix.StreamString(stream).WriteString("Done");
            stream.Position = 0;
            Assert.Equal("-user|S-1-5-21-1|file", new RaldeNix.StreamString(stream).ReadString());
            Assert.Equal("Done", new upwpm.StreamString(stream).ReadString());

            // Four bytes that hold -2 as a length prefix; both readers must reject it with
            // InvalidDataException.
            MemoryStream negative = new MemoryStream(BitConverter.GetBytes(-2));
            Assert.Throws<InvalidDataException>(() => new upwpm.StreamString(negative).ReadString());
            negative.Position = 0;
            Assert.Throws<InvalidDataException>(() => new RaldeNix.StreamString(negative).ReadString());

            // An empty stream ends at the length prefix; running the reads as tasks turns a reader
            // that blocks into a failed five-second wait instead of a hang.
            Task<string> client = Task.Run(() => new upwpm.StreamString(new MemoryStream()).ReadString());
            Task<string> service = Task.Run(() => new RaldeNix.StreamString(new MemoryStream()).ReadString());
            // Wait wraps the task's exception in an AggregateException.
            Assert.IsType<EndOfStreamException>(Assert.Throws<AggregateException>(() => client.Wait(5000)).InnerException);
            Assert.IsType<EndOfStreamException>(Assert.Throws<AggregateException>(() => service.Wait(5000)).InnerException);
        }

        [Fact]
        public void SidFromProfilePathIgnoresLetterCaseAndIsNullWhenNoneMatches()
        {
            string profile = AddProfile("S-1-5-21-10-20-30-3001");
            // A profile entry without an image path is passed over.
            Registry.LocalMachine.CreateSubKey(ProfileList + "S-1-5-21-10-20-30-3002").Close();
            // Added so that Dispose deletes this key as well.
            profileSids.Add("S-1-5-21-10-20-30-3002");
            RaldeNix.RendaTorStoreAppManagementService service = new RaldeNix.RendaTorStoreAppManagementService();

            // Mono keeps registry key names in lower case; Windows keeps their case. A SID has none that counts.
            Assert.Equal("S-1-5-21-10-20-30-3001", (string)CallPrivate(service.GetType(), service, "GetSidFromProfilePath", profile.ToUpperInvariant()), ignoreCase: true);
            // A path that no profile entry holds must give null.
            Assert.Null(CallPrivate(service.GetType(), service, "GetSidFromProfilePath", profile + "-none"));
        }
    }
}
