/*
 * Runs as a Windows service that first retries pending tile database backups listed in the
 * registry and then serves one named-pipe client at a time on a background thread. Each client
 * sends one length-prefixed UTF-16 command whose fields are separated by '|'. The command selects
 * package registration, package listing with backup, a version or SID query, or a menu restore.
 * StreamString frames every message in both directions. Registration needs a fixed order: the
 * client's SID and folders are captured under impersonation, then the package list is read and
 * narrowed, then ReadRegisterPackagesListFromFile registers packages as the client, sharing the
 * type, registerPackageList and ss fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Reflection;
using upwpm;


namespace RaldeNix
{
	/// <summary>
	/// Frames strings on a stream as a 4-byte length in the machine's byte order followed by that
	/// many bytes of UTF-16 text, so both ends of the pipe must use this same framing.
	/// </summary>
	public class StreamString
	{
		private Stream ioStream;
		private UnicodeEncoding streamEncoding;

		public StreamString(Stream ioStream) {
			this.ioStream = ioStream;
			streamEncoding = new UnicodeEncoding();
		}

		/// <summary>
		/// Blocks until exactly 4 prefix bytes and then exactly len payload bytes have arrived; a
		/// zero length returns an empty string without reading further.
		/// </summary>
		public string ReadString() {
			int len = 0;
			int bytes_read = 0;
			byte[] inBuffer;

			byte[] rxlen = new byte[4];
			do
			{
				// The prefix may come in parts. A read of nothing means the client has closed the pipe.
				int n = ioStream.Read(rxlen, bytes_read, 4 - bytes_read);
				if (n < 1)
				{
					throw new EndOfStreamException();
				}
				bytes_read += n;
				Thread.Sleep(0);
			} while (bytes_read < 4);

			// For example, prefix bytes 08 00 00 00 give len 8 on a little-endian machine, which
			// is four UTF-16 characters such as "Done".
			len = System.BitConverter.ToInt32(rxlen, 0);
			if (len < 0)
			{
				throw new InvalidDataException("Invalid message length.");
			}

			// The buffer grows only with the data that actually arrives, which may come in parts.
			MemoryStream received = new MemoryStream();
			inBuffer = new byte[4096];
			while (received.Length < len)
			{
				// Asks only for the bytes still missing, so bytes of a following message are never
				// consumed; for len 10000 the reads ask for 4096, 4096, then 1808.
				bytes_read = ioStream.Read(inBuffer, 0, (int)Math.Min(inBuffer.Length, len - received.Length));
				if (bytes_read < 1)
				{
					throw new EndOfStreamException();
				}
				received.Write(inBuffer, 0, bytes_read);
			}

			return streamEncoding.GetString(received.ToArray());
		}

		/// <summary>
		/// Returns the total bytes sent, e.g. "Done" gives 8 payload bytes plus 4 prefix bytes =
		/// 12; an IOException, such as a client that has disconnected, yields 0 instead, which
		/// callers use to notice a lost pipe.
		/// </summary>
		public int WriteString(string outString) {
			try
			{
				byte[] outBuffer = streamEncoding.GetBytes(outString);
				int len = outBuffer.Length;
				byte[] outLen = System.BitConverter.GetBytes(len);
				ioStream.Write(outLen, 0, outLen.Length);
				ioStream.Write(outBuffer, 0, len);
				ioStream.Flush();

				return outBuffer.Length + outLen.Length;
			}
			catch (IOException)
			{
				return 0;
			}
		}
	}

	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[]
			{ 
				new RendaTorStoreAppManagementService() 
			};
			// ServiceBase.Run blocks for as long as the service control manager keeps the service
			// running.
			ServiceBase.Run(ServicesToRun);
		}
	}

	public partial class RendaTorStoreAppManagementService : ServiceBase
	{
		/// <summary>
		/// Loop condition of ServerThread; it is static, so every instance shares it.
		/// </summary>
		private static bool run = true;
		/// <summary>
		/// Set by GetImpersonationUserSid while impersonating the client, and later used to build a
		/// path under HKEY_USERS.
		/// </summary>
		private string impersonationUserSid = "";
		private string userLocalApplicationData = "";
		private string profileFolder = "";
		/// <summary>
		/// Shared with ReadRegisterPackagesListFromFile; each register command sets it before use,
		/// and it keeps the last value between clients.
		/// </summary>
		private upwpm.ManageAppx.RegisterType type = upwpm.ManageAppx.RegisterType.Update;
		/// <summary>
		/// Rebuilt for each register command from the deserialized list, then read by
		/// ReadRegisterPackagesListFromFile.
		/// </summary>
		private List<PackageInfo> registerPackageList;

		public RendaTorStoreAppManagementService()
		{
			InitializeComponent();
			// The source is created on first run and tied to the custom log, so every entry
			// written below lands in that log.
			if (!EventLog.SourceExists("RaldeNix"))
			{
				EventLog.CreateEventSource("RaldeNix", "RendaTor AppX Management Service");
			}
			eventLog1.Source = "RaldeNix";
			eventLog1.Log = "RendaTor AppX Management Service";
		}

		protected override void OnStart(string[] args)
		{
			eventLog1.WriteEntry("The RendaTor AppX Management Service has started");
			// Runs synchronously, so pending backups finish before the pipe thread starts and
			// before OnStart returns.
			DoPendingTileBackups();
			Thread thr = new Thread(ServerThread);
			thr.Start(null);
		}

		protected override void OnStop()
		{

		}

		/// <summary>
		/// Kept as a field so ReadRegisterPackagesListFromFile can write progress on the current
		/// client's pipe; it is replaced for each connection.
		/// </summary>
		StreamString ss;

		/// <summary>
		/// Each pass creates a fresh pipe instance, blocks until a client connects, handles a
		/// single command, then closes the pipe before the next pass.
		/// </summary>
		private void ServerThread(Object data)
		{
			do
			{
				NamedPipeServerStream pipeServer = null;
				try
				{
					PipeSecurity ps = new PipeSecurity();


					// LocalSystem gets full control and the everyone SID gets read/write, so any
					// local process can open the pipe and send a command.
					PipeAccessRule psRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow);
					ps.AddAccessRule(psRule);
					psRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
					ps.AddAccessRule(psRule);
					

					// Only one instance may exist, in byte mode with default buffer sizes; if
					// creation throws IOException the thread logs it and ends, and no further
					// commands are served.
					pipeServer = new NamedPipeServerStream("7a6c689a-c49b-4444-8f7e-c45fc3fd7cae", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, ps);
				}
				catch (IOException ex)
				{
					eventLog1.WriteEntry(ex.Message);
					break;
				}

				pipeServer.WaitForConnection();

				try
				{
					ss = new StreamString(pipeServer);

					string recievedString = ss.ReadString();
					eventLog1.WriteEntry("Command recieved: " + recievedString);
					// For example "-user|sid|option" splits into three parts; more than five parts
					// makes the command invalid.
					string[] command = recievedString.Split('|');

					bool registerApps = false;
					bool listAppsFromUser = false;
					string listPackageSid = "";
					string listAppsOption = "";
					string backupFolder = "";
					string dbPath = null;
					bool rtMenu = false;

					bool invalidParm = false;
					if (command.Length < 1 || command.Length > 5)
					{
						invalidParm = true;
					}
					else if (command[0] == "-user")
					{
						if (command.Length < 2) {
							invalidParm = true;
						} else {
							listPackageSid = command[1];
							if (command.Length > 2) {
								listAppsOption = command[2];
							}
							if (command.Length > 3) {
								backupFolder = command[3];
							}
							if (command.Length > 4) {
								dbPath = command[4];
							}

							listAppsFromUser = true;
							// Only the user that the SID names, or an administrator, may list and back up its apps.
							pipeServer.RunAsClient(delegate {
								// Runs under the client's identity, so GetCurrent returns the
								// caller rather than the service account.
								WindowsIdentity caller = WindowsIdentity.GetCurrent();
								invalidParm = !caller.User.Value.Equals(listPackageSid, StringComparison.OrdinalIgnoreCase) && !new WindowsPrincipal(caller).IsInRole(WindowsBuiltInRole.Administrator);
							});
						}
					}
					else if (command[0] == "-register")
					{
						registerApps = true;
						// Force registers every listed package, while Priority and Update split
						// the list by the priority family names in
						// ReadRegisterPackagesListFromFile.
						type = upwpm.ManageAppx.RegisterType.Force;
					}
					else if (command[0] == "-priority")
					{
						registerApps = true;
						type = upwpm.ManageAppx.RegisterType.Priority;
					}
					else if (command[0] == "-update")
					{
						registerApps = true;
						type = upwpm.ManageAppx.RegisterType.Update;
					}
					else if (command[0] == "-version")
					{
						// This reply is sent before the "Start" below, so the client reads the
						// version first and then "Start".
						string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
						ss.WriteString(version);
					}
					else if (command[0] == "-getsidfromprofilepath")
					{
						if (command.Length < 2) {
							invalidParm = true;
						} else {
							// GetSidFromProfilePath returns null when no profile matches the path.
							string sid = GetSidFromProfilePath(command[1]);
							ss.WriteString(sid);
						}
					}
					else if (command[0] == "-restoremenu")
					{
						rtMenu = true;
					}
					else
					{
						invalidParm = true;
					}
						
					
                    

					// Every valid command answers "Start"; register and restore-menu commands
					// later send "Done", while list, version and SID commands send nothing more.
					if (invalidParm)
					{
						ss.WriteString("Invalid Parameter");
					}
					else
					{
						ss.WriteString("Start");
						if (registerApps)
						{
                            string message = "";
                            if (type == upwpm.ManageAppx.RegisterType.Priority)
                            {
                                message = string.Format("Registering Priority Windows Store Apps for user {0}.", pipeServer.GetImpersonationUserName());
                            }
                            else
                            {
                                message = string.Format("Registering Windows Store Apps for user {0}.", pipeServer.GetImpersonationUserName());
                            }
							eventLog1.WriteEntry(message);
							// Must run before the registry and file paths below, which are built
							// from the fields it fills from the client's profile.
							pipeServer.RunAsClient(GetImpersonationUserSid);

							try
							{
								// Remove Reg Key to stop stupid 'Some apps were not registered due to a problem' message when some
								// apps can't be registered first time around.
								RegistryKey ruKey = Registry.Users.OpenSubKey(impersonationUserSid + @"\Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository", true);
								ruKey.DeleteSubKeyTree("Families");
								ruKey.Close();
							}
							catch (Exception)
							{
							}

							upwpm.ManageAppx man = new upwpm.ManageAppx();

							// Resolves inside the client's local application data because that
							// folder was captured under impersonation.
							string packageListFilepath = userLocalApplicationData + @"\RendaTor\Migrate-AppxPackage";
							if (!File.Exists(packageListFilepath))
							{
								eventLog1.WriteEntry(string.Format("Migrate-AppxPackage file does not exist."), EventLogEntryType.Error);
								// "Done" is still sent so the client stops waiting even though
								// nothing was registered.
								ss.WriteString("Done");
							}
							else
							{
								// seems redundant but it replaces a null so no exceptions happen in the manage code.
								List<PackageInfo> pkgTmp = new List<PackageInfo>();
								FileStream fs = null;
								try
								{
									fs = new FileStream(packageListFilepath, FileMode.Open);
									XmlSerializer ser = new XmlSerializer(typeof(List<PackageInfo>));
									pkgTmp = (List<PackageInfo>)ser.Deserialize(fs);
								}
								catch (Exception Ex)
								{
									eventLog1.WriteEntry("Cannot open Package List: " + Ex.Message, EventLogEntryType.Error);
								}
								finally
								{
									if (fs != null)
									{
										fs.Close();
									}
								}
								registerPackageList = new List<PackageInfo>();

								// If the file could not be read, pkgTmp is still an empty list
								// rather than null, so this call receives a valid list.
								man.GetCurrentPackageVersions(pkgTmp, ref registerPackageList, eventLog1);
								
								// Runs as the client, so registration happens in the client's
								// context; over the pipe it sends a package count and then one
								// progress number per package.
								pipeServer.RunAsClient(ReadRegisterPackagesListFromFile);
								
								// Turn restore back on.
								man.RestoreAppSettings(impersonationUserSid);
								
								// Check if restore of Tile Data Layer is disabled with a registry key.
								bool noRestore = true;
								// noRestore starts true, so a missing key keeps restore disabled;
								// under an existing key a value of 1 disables it, 0 or an absent
								// value (Convert gives 0 for null) enables it, and any other
								// number or a failed conversion leaves it disabled.
								try
								{
									RegistryKey tileKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RendaTor\AppX");
									if (tileKey != null)
									{
										if (Convert.ToUInt32(tileKey.GetValue("EdbNoRestore")) == 1)
										{
											noRestore = true;
										}
										else if (Convert.ToUInt32(tileKey.GetValue("EdbNoRestore")) == 0)
										{
											noRestore = false;
										}
										tileKey.Close();
									}
									
								}
								catch (Exception)
								{
								}
								if (noRestore == false)
								{
									try
									{
										// Priority passes skip the tile restore, while Force and
										// Update passes perform it.
										if (type != upwpm.ManageAppx.RegisterType.Priority)
										{
											RestoreTileDataLayer(userLocalApplicationData);
										}
									}
									catch (Exception RestoreError)
									{
										eventLog1.WriteEntry("Restore of Tile Data Layer fails. " + RestoreError.Message);
									}
								}
								else
								{
									eventLog1.WriteEntry("Restore of Tile Data Layer is disabled.");
								}

								eventLog1.WriteEntry("Registration complete");
								ss.WriteString("Done");
							}
						}
						else if (listAppsFromUser)
						{
                            // Always true here, whereas DoPendingTileBackups passes false for the
                            // same parameter.
                            bool exportDevice = true;

                            string message = string.Format("Listing packages for {0}", listPackageSid);
							eventLog1.WriteEntry(message);

							upwpm.ManageAppx man = new upwpm.ManageAppx();
							man.GetAppxPackagesBySid(listPackageSid, listAppsOption, eventLog1);
							
							// Backups happen only on Windows 10 or later and only when the client
							// supplied a backup folder.
							if (Environment.OSVersion.Version.Major >= 10 && backupFolder != "")
							{
								man.BackupAppSettings2(listPackageSid, backupFolder);
								man.BackupAppFiles2(backupFolder);
                                man.vedatamodelDbBackup(backupFolder, dbPath, exportDevice);
                            }
						}
						else if (rtMenu)
						{
							string message = string.Format("Restoring menu for user {0}.", pipeServer.GetImpersonationUserName());
							eventLog1.WriteEntry(message);
							// Fills userLocalApplicationData from the client's profile before it
							// is passed to RestoreTileDataLayer.
							pipeServer.RunAsClient(GetImpersonationUserSid);
							
							try
							{
								RestoreTileDataLayer(userLocalApplicationData);
							}
							catch (Exception RestoreError)
							{
								eventLog1.WriteEntry("Restore of Tile Data Layer fails. " + RestoreError.Message);
							}
							ss.WriteString("Done");		
						}
					}
				}
				// Catch any failure of a command, such as a broken or disconnected pipe, so that the next client is served.
				catch (Exception ex)
				{
					string message = string.Format("ERROR: {0}", ex.Message);
					eventLog1.WriteEntry(message);
				}
				// Closed after every command, successful or not, which frees the single allowed
				// instance for the next pass.
				pipeServer.Close();
			} while (run);
		}

		/// <summary>
		/// Treats each value name under the Edb key as a database path awaiting backup; a
		/// successful backup deletes the value so it is not retried at the next start, while a
		/// failed one stays for another attempt.
		/// </summary>
		private void DoPendingTileBackups()
		{
			List<string> valueNames = new List<string>();
			RegistryKey edbKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RendaTor\Edb", true);
			if (edbKey != null)
			{
				foreach (string valueName in edbKey.GetValueNames())
				{
					valueNames.Add(valueName);
				}

				upwpm.ManageAppx man = new upwpm.ManageAppx(eventLog1);
				foreach (string dbPath in valueNames)
				{
					if (man.vedatamodelDbBackup(dbPath, null, false))
					{
						edbKey.DeleteValue(dbPath);
					}
					else
					{
						eventLog1.WriteEntry("Tile backup failed for " + dbPath, EventLogEntryType.Error);
					}
				}		
			}
		}

		/// <summary>
		/// RestoreTileDataLayer receives a local application data folder; the callers here ignore
		/// its uint result, so only exceptions reach their catch blocks.
		/// </summary>
		[DllImport("upwpmhlp.dll", CharSet = CharSet.Unicode)]
		public static extern uint RestoreTileDataLayer(string localAppData);
		[DllImport("upwpmhlp.dll", CharSet = CharSet.Unicode)]
		public static extern uint BackupTileDataLayer(string localAppData);

		// Get SID and username when impersonating
		private void GetImpersonationUserSid()
		{
			// Must be called through RunAsClient; called directly, these fields would hold the
			// service account's SID and folders.
			impersonationUserSid = WindowsIdentity.GetCurrent().User.Value;
			userLocalApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			profileFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		}

		/// <summary>
		/// Sends the number of packages to register, then a running count before each one; with 10
		/// packages of which 3 are priority, Priority sends "3" then "1" to "3", and Update sends
		/// "7" then "1" to "7".
		/// </summary>
		private void ReadRegisterPackagesListFromFile()
		{
			bool regFail = false;
			upwpm.ManageAppx man = new upwpm.ManageAppx();
			int progCount = 0;


			switch (type)
			{
				case upwpm.ManageAppx.RegisterType.Force:
					progCount = registerPackageList.Count;
					break;
				case upwpm.ManageAppx.RegisterType.Priority:
					progCount = registerPackageList.Count(p => upwpm.ManageAppx.priorityPackages.Contains(p.familyName));
					break;
				case upwpm.ManageAppx.RegisterType.Update:
					progCount = registerPackageList.Count(p => !upwpm.ManageAppx.priorityPackages.Contains(p.familyName));
					break;
				default:
					throw new ArgumentException("Invalid Register Type", "type");
			}

			ss.WriteString(progCount.ToString());
			int progress = 0;

			foreach (PackageInfo package in registerPackageList)
			{
				bool should_register = true;
				if (type == upwpm.ManageAppx.RegisterType.Force)
				{
					// will register anyway, just let it after the progess count update
				}
				else if (type == upwpm.ManageAppx.RegisterType.Update)
				{
					foreach (string p_pkg in upwpm.ManageAppx.priorityPackages)
					{
						if (String.Compare(p_pkg, package.familyName) == 0)
						{
							should_register = false;
							break;
						}
					}	
				}
				else
				{
					should_register = false;
					foreach (string p_pkg in upwpm.ManageAppx.priorityPackages)
					{
						if (String.Compare(p_pkg, package.familyName) == 0)
						{
							should_register = true;
							break;
						}
					}
				}

				if (should_register)
				{
					progress++;
					// A lost client is only logged; registration of the remaining packages
					// continues.
					if (ss.WriteString(progress.ToString()) == 0)
					{
						eventLog1.WriteEntry("Pipe has gone away");
					}
					
					bool reg = false;
					// Up to three attempts, waiting 0, 1 and then 2 seconds; only the third passes
					// true as the second argument, and a return of 0 counts as success.
					for (int attempts = 0; attempts < 3; attempts++)
					{
						Thread.Sleep(1000 * attempts);
						int ret = man.RegisterAppxPackage(package.path + @"\Appxmanifest.xml", attempts == 2, null);
						if (ret == 0)
						{
							reg = true;
							break;
						}
					}
					
					if (!reg)
					{
						package.installedfailed = true;
						regFail = true;
					}
				}
			}
			
					
			// Resolves under the client's profile because this method runs while impersonating the
			// client.
			string migrateFailFilepath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			migrateFailFilepath += @"\RendaTor\Migrate-AppxPackage-Fail";
			
			// Remove existing Migration-Package-Fail file before creating a new one.
			if (File.Exists(migrateFailFilepath))
			{
				try {
					File.Delete(migrateFailFilepath);
				}
				catch(Exception) {
				
				}
			}
			
			// The fail file is written only when at least one package failed, so after the delete
			// above its presence marks failures of the latest run only.
			if (regFail)
			{
				List<PackageInfo> badPackages = new List<PackageInfo>();
				foreach(PackageInfo package in registerPackageList) 
				{
					if(package.installedfailed)
					{
						badPackages.Add(package); 
					}
				}
				
				FileStream failFS = new FileStream(migrateFailFilepath, FileMode.Create, FileAccess.Write);
				try
				{
					XmlSerializer failSZ = new XmlSerializer(typeof(List<PackageInfo>));
					failSZ.Serialize(failFS, badPackages);
				}
				finally
				{
					failFS.Close();
				}
			}
			// restore apps after registration
			if (type == upwpm.ManageAppx.RegisterType.Priority || type == upwpm.ManageAppx.RegisterType.Force)
			{
				try
				{
					// Only Priority and Force passes restore files; Update passes do not.
					man.RestoreAppFiles(profileFolder);
				}
				catch (Exception Ex)
				{
					eventLog1.WriteEntry("File restore fails. " + Ex.Message);
				}
			}
		}

		/// <summary>
		/// Walks the machine's profile list and returns the subkey name whose ProfileImagePath
		/// equals profilePath ignoring case, or null when none matches.
		/// </summary>
		private string GetSidFromProfilePath(string profilePath)
		{
			string profileImagePath;
			string currentSid = null;
			RegistryKey profileKey;
			profileKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
			foreach (string fullSid in profileKey.GetSubKeyNames())
			{
				RegistryKey currentKey = profileKey.OpenSubKey(fullSid);
				if (currentKey != null)
				{
					profileImagePath = (string)currentKey.GetValue("ProfileImagePath");
					currentKey.Close();
					if ( profilePath.Equals(profileImagePath, StringComparison.OrdinalIgnoreCase) )
					{
						currentSid = fullSid;
						break;
					}
				}
			}
			profileKey.Close();
			return currentSid;
		}

	} // class RendaTorStoreAppManagementService : ServiceBase

	[RunInstaller(true)]
	public partial class ProjectInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// The designer code adds a LocalSystem process installer and the service installer, which
		/// install tooling finds through the RunInstaller attribute.
		/// </summary>
		public ProjectInstaller()
		{
			InitializeComponent();
		}
	}
}
