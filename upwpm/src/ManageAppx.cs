/*
 * Lists the packages registered for a user into an XML file, maps recorded families to the
 * versions installed now, registers packages from their manifests, and backs up and restores
 * package folders and the tile database. GetAppxPackagesBySid must succeed on an instance before
 * BackupAppSettings2 and BackupAppFiles2, since it fills the package list and SID they read. The
 * restores work only from folders under the profile's AppData\Local\RendaTor and need no earlier
 * call. Errors go to the log passed in or else the instance's log; depending on the method they
 * are returned as HResult values, logged and skipped, or reported as false.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace upwpm
{
    /// <summary>
    /// Lists, registers, backs up and restores a user's Store apps through the Windows package
    /// deployment API.
    /// </summary>
    public class ManageAppx
    {
        /// <summary>
        /// No member of this class reads these values.
        /// </summary>
        public enum RegisterType { Force, Priority, Update }

        /// <summary>
        /// The family names that a Priority pass registers and an Update pass skips.
        /// </summary>
        public static string[] priorityPackages =
        {
            "Microsoft.WindowsStore_8wekyb3d8bbwe",
            "Microsoft.StorePurchaseApp_8wekyb3d8bbwe",
            "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe",
            "Microsoft.Windows.Photos_8wekyb3d8bbwe",
            "Microsoft.WindowsCalculator_8wekyb3d8bbwe",
        };

        /// <summary>
        /// Used when a call passes a null log; the parameterless constructor leaves it null, so
        /// such messages are dropped.
        /// </summary>
        private EventLog eventLog = null;
        // The packages and the user of the last GetAppxPackagesBySid, for the backups that follow.
        private List<PackageInfo> packages = new List<PackageInfo>();
        /// <summary>
        /// Stays "" until a listing succeeds; BackupAppFiles2 looks up the profile of this SID.
        /// </summary>
        private string packagesSid = "";

        public ManageAppx()
        {
        }

        public ManageAppx(EventLog log)
        {
            eventLog = log;
        }

        /// <summary>
        /// Prefers the log passed in and falls back to the instance's; with neither, nothing is
        /// written.
        /// </summary>
        private void Log(EventLog log, string message, EventLogEntryType type)
        {
            if (log == null)
            {
                log = eventLog;
            }
            if (log != null)
            {
                log.WriteEntry(message, type);
            }
        }

        public int GetAppxPackagesBySid(string sid, string outputFile, EventLog log)
        {
            try
            {
                List<PackageInfo> list = new List<PackageInfo>();
                foreach (Package package in new PackageManager().FindPackagesForUser(sid))
                {
                    PackageInfo info = new PackageInfo();
                    info.familyName = package.Id.FamilyName;
                    info.path = package.InstalledLocation.Path;
                    list.Add(info);
                }

                // FileMode.Create replaces an existing list, but the folder of outputFile must
                // already exist.
                using (FileStream writeStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<PackageInfo>));
                    serializer.Serialize(writeStream, list);
                }
                // Set only after the file is written, so a failed listing keeps the previous
                // packages and SID.
                packages = list;
                packagesSid = sid;
                return 0;
            }
            catch (Exception ex)
            {
                Log(log, "Listing packages for " + sid + " fails. " + ex.Message, EventLogEntryType.Error);
                // The exception's HResult becomes the return value; 0 means success.
                return ex.HResult;
            }
        }

        /// <summary>
        /// Adds to current the package of each recorded family that is installed now.
        /// </summary>
        public void GetCurrentPackageVersions(List<PackageInfo> recorded, ref List<PackageInfo> current, EventLog log)
        {
            PackageManager packageManager = new PackageManager();
            foreach (PackageInfo p in recorded)
            {
                // When several versions of a family are installed, the first folder the store
                // enumerates is taken.
                Package installed = packageManager.FindPackages(p.familyName).FirstOrDefault();
                if (installed == null)
                {
                    Log(log, "Package " + p.familyName + " is no longer installed.", EventLogEntryType.Warning);
                    continue;
                }
                PackageInfo info = new PackageInfo();
                info.familyName = p.familyName;
                info.path = installed.InstalledLocation.Path;
                current.Add(info);
            }
        }

        public int RegisterAppxPackage(string manifestPath, bool forceAppShutdown, EventLog log)
        {
            try
            {
                DeploymentOptions options = forceAppShutdown ? DeploymentOptions.ForceApplicationShutdown : DeploymentOptions.None;
                // new Uri throws for a relative path, and that error is caught below like a failed
                // registration; GetResult rethrows the task's own exception, not an
                // AggregateException.
                new PackageManager().RegisterPackageAsync(new Uri(manifestPath), null, options).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception ex)
            {
                Log(log, "Registration of " + manifestPath + " fails. " + ex.Message, EventLogEntryType.Error);
                return ex.HResult;
            }
        }

        private static string GetProfileFolder(string sid)
        {
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid, "ProfileImagePath", null);
        }

        /// <summary>
        /// Copies the folder from into the folder to, skipping the subfolders named in skip.
        /// A folder that is not there is skipped.
        /// </summary>
        private void CopyFolder(string from, string to, params string[] skip)
        {
            if (!Directory.Exists(from))
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(to);
                foreach (string file in Directory.GetFiles(from))
                {
                    // Files already in the target are overwritten.
                    File.Copy(file, to + "\\" + Path.GetFileName(file), true);
                }
                foreach (string folder in Directory.GetDirectories(from))
                {
                    string name = Path.GetFileName(folder);
                    // skip is applied only at the top level; the recursive call passes none, so a
                    // deeper folder named Settings is still copied.
                    if (!skip.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        CopyFolder(folder, to + "\\" + name);
                    }
                }
            }
            catch (Exception ex)
            {
                // An error ends the copy at this level only; an error inside a subfolder is caught
                // by that folder's own call, so the folders next to it are still copied.
                Log(null, "Copy of " + from + " fails. " + ex.Message, EventLogEntryType.Warning);
            }
        }

        public void BackupAppSettings2(string sid, string backupFolder)
        {
            // The profile is found through the SID passed in, while the package list is the one
            // kept by the last GetAppxPackagesBySid.
            string packagesFolder = GetProfileFolder(sid) + @"\AppData\Local\Packages\";
            foreach (PackageInfo p in packages)
            {
                CopyFolder(packagesFolder + p.familyName + @"\Settings", backupFolder + @"\Settings\" + p.familyName);
            }
        }

        public void BackupAppFiles2(string backupFolder)
        {
            // Uses the profile of the SID that was listed last.
            string packagesFolder = GetProfileFolder(packagesSid) + @"\AppData\Local\Packages\";
            foreach (PackageInfo p in packages)
            {
                CopyFolder(packagesFolder + p.familyName, backupFolder + @"\Files\" + p.familyName, "Settings");
            }
        }

        /// <summary>
        /// Copies each backed up package folder of from into the same package's folder of the profile.
        /// </summary>
        private void RestorePackageFolders(string profileFolder, string from, string subfolder)
        {
            string backup = profileFolder + @"\AppData\Local\RendaTor\" + from;
            if (!Directory.Exists(backup))
            {
                return;
            }
            foreach (string folder in Directory.GetDirectories(backup))
            {
                // Each backup subfolder name is taken as a family name:
                // RendaTor\Settings\Foo.App_abc goes to Packages\Foo.App_abc\Settings.
                CopyFolder(folder, profileFolder + @"\AppData\Local\Packages\" + Path.GetFileName(folder) + subfolder);
            }
        }

        public void RestoreAppSettings(string sid)
        {
            RestorePackageFolders(GetProfileFolder(sid), "Settings", @"\Settings");
        }

        public void RestoreAppFiles(string profileFolder)
        {
            RestorePackageFolders(profileFolder, "Files", "");
        }

        /// <summary>
        /// Copies the tile database to backupFolder\TileDataLayer. With dbPath null the path recorded
        /// for backupFolder under HKLM\SOFTWARE\RendaTor\Edb is taken. When the copy fails and
        /// exportDevice is true, the path is recorded there for the service's next start.
        /// </summary>
        public bool vedatamodelDbBackup(string backupFolder, string dbPath, bool exportDevice)
        {
            string edbKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\RendaTor\Edb";
            if (dbPath == null)
            {
                // The value name is the backup folder path itself, so each backup folder has its
                // own pending entry.
                dbPath = (string)Registry.GetValue(edbKey, backupFolder, null);
            }
            try
            {
                Directory.CreateDirectory(backupFolder + @"\TileDataLayer");
                // A null dbPath makes File.Copy throw ArgumentNullException, which lands in the
                // catch below.
                File.Copy(dbPath, backupFolder + @"\TileDataLayer\vedatamodel.edb", true);
                return true;
            }
            catch (Exception ex)
            {
                Log(null, "Backup of the tile database " + dbPath + " fails. " + ex.Message, EventLogEntryType.Warning);
                // Without a database path nothing can be recorded, so only the warning remains.
                if (exportDevice && dbPath != null)
                {
                    Registry.SetValue(edbKey, backupFolder, dbPath);
                }
                return false;
            }
        }
    }
}
