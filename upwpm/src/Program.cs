/*
 * Restores Store app packages for the signed-in user from a saved XML list, or records a given
 * user's packages into such a list. Main picks the mode from its arguments. A restore runs through
 * ReadRegisterPackagesListFromFile, which first asks a helper service over a named pipe and
 * otherwise falls back to registering each manifest itself in _ReadRegisterPackagesListFromFile.
 * Messages on the pipe use StreamString framing: a 4-byte length, then UTF-16 text. The static
 * form1 and notifyIcon fields are shared with worker threads: whichever one is non-null receives
 * progress text, and notifyIcon.Exit is called when a tray-mode restore ends.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace upwpm
{
    static class Program
    {
        /// <summary>
        /// Set only for a plain restore with no arguments, and set before the restore starts so
        /// that either restore path reports progress to the dialog.
        /// </summary>
        static Form1 form1 = null;
        /// <summary>
        /// Set only in "-run" mode. It is checked after form1, so progress goes to the dialog
        /// whenever both are set.
        /// </summary>
        static ManageAppxNotifyIcon notifyIcon = null;

        /// <summary>
        /// Application entry point. -run, -silent or -user sid [file]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Setting this turns into process exit code 1 at the end of Main. A malformed SID or a
            // non-zero result from GetAppxPackagesBySid sets it.
            bool isInvalidArg = false;
            string registerfile = "";

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool isRun = false;
            bool isOpenGui = false;
            string regPath = "";
            bool isSilent = false;

            // With no arguments the tool restores with a progress dialog. "-run" shows a tray icon
            // instead, and "-silent" shows nothing and does not wait for the helper service.
            // Two or more arguments record packages for a user instead.
            int argNumber = args.GetLength(0);
            // The flags chosen here decide three things: whether a restore runs, whether it uses
            // the tray icon or the dialog, and whether the pipe client waits for progress. A
            // single argument other than the two flags leaves isRun false and falls through to the
            // invalid-argument branch.
            if (argNumber == 0)
            {
                isRun = true;
            }
            else if (argNumber == 1)
            {
                if (string.Equals(args[0], "-run", StringComparison.CurrentCultureIgnoreCase))
                {
                    isRun = isOpenGui = true;
                }
                else if (string.Equals(args[0], "-silent", StringComparison.CurrentCultureIgnoreCase))
                {
                    isRun = isSilent = true;
                }
            }
    
            if (isRun)
            {
                // The SID string is compared with the stored LastSid and written back after a
                // restore. A user whose SID is already recorded skips the restore entirely.
                string user_sid = WindowsIdentity.GetCurrent().User.Value;

                string sub_key = @"HKEY_CURRENT_USER\Software\RendaTor\Appx";
                object o = Registry.GetValue(sub_key, "LastSid", "");

                if ((o != null) && (o.ToString() != "") && (o.ToString().CompareTo(user_sid) == 0))
                {
                    return;
                }

                regPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                regPath += "\\RendaTor\\Migrate-AppxPackage";

                // A restore needs the list file that the record mode writes at this same local app
                // data path. Without it, Main returns before LastSid is written.
                if (File.Exists(regPath) == false)
                {
                    return;
                }

                if (isOpenGui)
                {
                    int delaysec = 0;
                    string prorityClass = "Normal";
                    string sub_keyWow64Software = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\RendaTor\Appx";
                    // Registry.GetValue returns null only when the key itself is missing, so null
                    // here means trying the native key next. A missing value in an existing key
                    // gives the default 0 instead.
                    object val = Registry.GetValue(sub_keyWow64Software, "Delay", 0);

                    if (val == null)
                    {
                        sub_keyWow64Software = @"HKEY_LOCAL_MACHINE\SOFTWARE\RendaTor\Appx";
                        val = Registry.GetValue(sub_keyWow64Software, "Delay", 0);
                    }

                    if (val != null)
                    {
                        // Priority is read from whichever key supplied Delay. For example, Delay 5
                        // sleeps 5000 ms, and Priority "Idle" lowers this process before the
                        // restore starts. Any string other than "BelowNormal" or "Idle" leaves the
                        // priority unchanged.
                        delaysec = (int)val;

                        // Priority
                        prorityClass = (string)Registry.GetValue(sub_keyWow64Software, "Priority", "Normal");
                        if (prorityClass.CompareTo("Normal") != 0)
                        {
                            Process current = Process.GetCurrentProcess();
                            if (prorityClass.CompareTo("BelowNormal") == 0)
                            {
                                current.PriorityClass = ProcessPriorityClass.BelowNormal;
                            }
                            else if (prorityClass.CompareTo("Idle") == 0)
                            {
                                current.PriorityClass = ProcessPriorityClass.Idle;
                            }
                        }

                        // Sleep and wait for Windows Explorer/shell-infrastructure intialized before calling App.PackageManager.
                        if (delaysec != 0)
                        {
                            Thread.Sleep(delaysec * 1000);
                        }
                    }

                    // Icon in the system tray:

                    notifyIcon = new ManageAppxNotifyIcon();
                    // The restore runs on its own thread while notifyIcon.Create runs on the STA
                    // main thread. The worker writes progress to notifyIcon.Text and calls
                    // notifyIcon.Exit when it finishes.
                    ThreadStart threadStarter = delegate {
                        ReadRegisterPackagesListFromFile(regPath, false);
                    };
                    Thread updateThread = new Thread(threadStarter);
                    updateThread.Start();
                    notifyIcon.Create();
                }
                else
                {
                    // Silent mode passes donotwait = true. The pipe client then returns after the
                    // service's first reply and never reads progress.
                    if (isSilent)
                    {
                        ReadRegisterPackagesListFromFile(regPath, true);
                    }
                    else
                    {
                        // The dialog runs its own modal loop on a second thread, while the restore
                        // runs on this thread and updates it through SetStatus.
                        form1 = new Form1();
                        ManualResetEvent formReady = new ManualResetEvent(false);
                        form1.HandleCreated += delegate { formReady.Set(); };
                        ThreadStart threadStarter = delegate {
                            form1.ShowDialog();
                        };
                        Thread updateThread = new Thread(threadStarter);
                        updateThread.Start();
                        // SetStatus and Invoke need the dialog's window handle.
                        formReady.WaitOne();

                        ReadRegisterPackagesListFromFile(regPath, false);

                        // The dialog is closed through Invoke so that Close and Dispose run on the
                        // thread that owns its window.
                        form1.Invoke(
                            new MethodInvoker(delegate {
                                form1.Close();
                                form1.Dispose();
                            })
                        );
                    }
                    // Both the silent and the dialog restores restart Explorer afterwards. The
                    // tray-icon mode does not.
                    RestartWindowsExplorer();
                }

                // LastSid is written after whichever restore path returns, whether or not any
                // package failed.
                Registry.SetValue(sub_key, "LastSid", user_sid, RegistryValueKind.String);
            }
            else if (argNumber >= 2)
            {
                // Only these two spellings are accepted. Unlike "-run" and "-silent", this flag is
                // case-sensitive.
                if ((args[0] == "-User") || (args[0] == "-user"))
                {
                    try
                    {
                        // Validate user sid.
                        SecurityIdentifier sid = new SecurityIdentifier(args[1]);
                        if (argNumber >= 3)
                        {
                            registerfile = args[2];
                        }
                        else
                        {
                            // With no file argument, the list goes to the same local app data path
                            // that restore mode reads. The folder is created so that the file can
                            // be written there.
                            registerfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                            registerfile += "\\RendaTor";
                            if (Directory.Exists(registerfile) == false)
                            {
                                Directory.CreateDirectory(registerfile);
                            }
                            registerfile += "\\Migrate-AppxPackage";
                        }

                        isInvalidArg = GetAppxPackagesBySid(args[1], registerfile) != 0;
                    }
                    catch (Exception)
                    {
                        isInvalidArg = true;
                    }
                }
            }
            else
            {
                isInvalidArg = true;
            }

            if (isInvalidArg)
            {
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Kills the first process named Explorer and remembers its image path from its first
        /// module. It waits up to 30 seconds for that process to exit, then starts the image again
        /// only if no Explorer process exists at that point. This avoids a second shell when one
        /// has already come back on its own.
        /// </summary>
        static void RestartWindowsExplorer()
        {
            Process[] explorers = Process.GetProcessesByName("Explorer");
            if (explorers.Count() > 0)
            {
                Process Explorer = explorers[0];
                string filename = Explorer.Modules[0].FileName;
                Explorer.Kill();
                if (Explorer.WaitForExit(30000))
                {
                    explorers = Process.GetProcessesByName("Explorer");
                    if (explorers.Count() == 0)
                    {
                        Process.Start(filename);
                    }
                }
            }
        }

        /// <summary>
        /// 使用 Register 的方法批量安装商店应用
        /// </summary>
        /// <param name="donotwait">silent</param>
        static void ReadRegisterPackagesListFromFile(string path, bool donotwait)
        {
            bool svcIsActive = true;

            // A connect timeout of 100 ms decides the mode. Any failure to connect, timeout or
            // otherwise, selects the local fallback, which reads the list from path itself.
            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "7a6c689a-c49b-4444-8f7e-c45fc3fd7cae",
                        PipeDirection.InOut, PipeOptions.None,
                        TokenImpersonationLevel.Impersonation);
            try
            {
                pipeClient.Connect(100);
            }
            catch (TimeoutException)
            {
                svcIsActive = false;
            }
            catch (Exception)
            {
                svcIsActive = false;
            }

            if (svcIsActive)
            {
                // String that to write, unicode-encoded
                StreamString ss = new StreamString(pipeClient);
                // The first reply "Done" means there is nothing to register. Any other first reply
                // is read and otherwise ignored.
                ss.WriteString("-register");

                // Read response Value
                string result = ss.ReadString();
                if (result == "Done")
                {
                    pipeClient.Close();
                    if (notifyIcon != null)
                    {
                        notifyIcon.Exit();
                    }
                    return; // register error, or file list empty.
                }

                if (donotwait)
                {
                    pipeClient.Close();
                    return;
                }

                // In wait mode the second reply is either "Done" or the package count.
                // Convert.ToInt32 throws if it is neither, and nothing here catches that.
                result = ss.ReadString();
                if (result == "Done")
                {
                    pipeClient.Close();
                    if (notifyIcon != null)
                    {
                        notifyIcon.Exit();
                    }
                    return;
                }

                int max = Convert.ToInt32(result);
                int current = 0;

                // Each message after the count advances the counter until "Done" arrives. For
                // example, with count 3 followed by a, b, c and Done, the status shows 0, 1, 2 and
                // 3 of 3. An EndOfStreamException from ReadString is not caught here.
                do
                {
                    if (result != "Done")
                    {
                        if (form1 != null)
                        {
                            form1.SetStatus("Updating Store App " + current + " of " + max + "...");
                        }
                        else if (notifyIcon != null)
                        {
                            notifyIcon.Text = "Updating Store App " + current + " of " + max + "...";
                        }
                        result = ss.ReadString();
                        current++;
                    }
                }
                while (result != "Done");
                pipeClient.Close();

                if (notifyIcon != null)
                {
                    notifyIcon.Exit();
                }

            }
            else
            {
                // Service is not alive.
                _ReadRegisterPackagesListFromFile(path);
            }
        }

        /// <summary>
        /// Local fallback used when the service is not reachable. Each package in the XML list is
        /// registered from its folder's Appxmanifest.xml, and failures are collected into a
        /// separate file next to the list.
        /// </summary>
        static void _ReadRegisterPackagesListFromFile(string path)
        {
            if (File.Exists(path) == false)
            {
                return;
            }
            ManageAppx manageAppx = new ManageAppx();
            int max = 0;
            int current = 0;

            List<PackageInfo> plist;
            FileStream readStream = null;
            try
            {
                readStream = new FileStream(path, FileMode.Open);
                XmlSerializer serializer = new XmlSerializer(typeof(List<PackageInfo>));
                // Any read or deserialize error ends the restore quietly. In tray mode it also
                // exits the icon, so the caller never waits on a half-written file.
                plist = (List<PackageInfo>)serializer.Deserialize(readStream);
            }
            catch (Exception)
            {
                // File maybe creating.
                if (notifyIcon != null)
                {
                    notifyIcon.Exit();
                }
                return;
            }
            finally
            {
                if (readStream != null)
                {
                    readStream.Close();
                }
            }

            max = plist.Count;

            bool hasFailed = false;
            foreach (PackageInfo p in plist)
            {
                current++;

                if (form1 != null)
                {
                    // Progress here is 1-based and is shown before each package, so the first
                    // update reads "1 of N".
                    form1.SetStatus("Updating Store App " + current + " of " + max + "...");
                }
                else if (notifyIcon != null)
                {
                    notifyIcon.Text = "Updating Store App " + current + " of " + max + "...";
                }

                bool isOk = false;
                // There are up to three attempts, with sleeps of 0, 1 and 2 seconds before them,
                // so at most 3 seconds of waiting per package. Only the last attempt passes true
                // as the second argument, and only a result of 0 counts as success.
                for (int i = 0; i < 3; i++)
                {
                    Thread.Sleep(1000 * i);

                    int hresult = manageAppx.RegisterAppxPackage(p.path + "\\Appxmanifest.xml", i == 2, null);
                    if (hresult == 0)
                    {
                        isOk = true;
                        break;
                    }
                }

                if (!isOk)
                {
                    p.installedfailed = true;
                    hasFailed = true;
                }
            }

            string path_err = System.IO.Path.GetDirectoryName(path);
            path_err += "\\Migrate-AppxPackage-Fail";
            // Any earlier failure file is removed first, so that the file lists only packages that
            // failed in this run. Errors from the delete are ignored.
            if (File.Exists(path_err))
            {
                try
                {
                    File.Delete(path_err);
                }
                catch (Exception)
                {
                }
            }

            if (hasFailed)
            {
                List<PackageInfo> plist_err = new List<PackageInfo>();
                foreach (PackageInfo p in plist)
                {
                    if (p.installedfailed)
                    {
                        plist_err.Add(p);
                    }
                }

                // This write is outside any catch, so an I/O error here propagates to the caller.
                FileStream writeStream = new FileStream(path_err, FileMode.Create, FileAccess.Write);
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<PackageInfo>));
                    serializer.Serialize(writeStream, plist_err);
                }
                finally
                {
                    writeStream.Close();
                }
            }

            if (notifyIcon != null)
            {
                notifyIcon.Exit();
            }
        }

        /// <summary>
        /// Returns 0 once the service has replied, whatever the reply says. Otherwise it returns
        /// the local ManageAppx result, and Main treats any non-zero value as an invalid argument.
        /// </summary>
        static int GetAppxPackagesBySid(string inputUserSecurityId, string outputFile)
        {
            bool svcIsActive = true;

            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "7a6c689a-c49b-4444-8f7e-c45fc3fd7cae",
                        PipeDirection.InOut, PipeOptions.None,
                        TokenImpersonationLevel.Impersonation);
            try
            {
                pipeClient.Connect(100);
            }
            catch (TimeoutException)
            {
                svcIsActive = false;
            }
            catch (Exception)
            {
                svcIsActive = false;
            }

            if (svcIsActive)
            {
                // String that to write, unicode-encoded
                StreamString ss = new StreamString(pipeClient);
                // Fields are joined with "|" in a single framed message. The reply is read only to
                // wait for the service to finish before the pipe is closed.
                ss.WriteString("-user|" + inputUserSecurityId + "|" + outputFile);

                // Read response Value
                ss.ReadString();
                pipeClient.Close();
                return 0;
            }

            // Service is not alive.
            ManageAppx manageAppx = new ManageAppx();
            return manageAppx.GetAppxPackagesBySid(inputUserSecurityId, outputFile, null);
        }
    }
}
