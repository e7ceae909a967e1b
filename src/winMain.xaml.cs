using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using aldenoCore;
using aldenoCore.Classes.AldenoTool;
using aldenoCore.Classes.Util;
using aldenoCore.Cryptography;
using aldenoCore.Data;
using aldenoCore.Ext;
using aldenoCore.Install;
using aldenoCore.Settings;
using aldenoCore.Util;
using aldenoServerDataAccess;

namespace lanroDor
{
    /// <summary>
    /// Interaction logic for winMain.xaml
    /// </summary>
    public partial class winMain : Window
    {
        /// <summary>
        /// Set by DownloadUpdateFiles; ApplyUpdaterUpdate and ApplyUpdateFiles read
        /// UpdateInfo.Version from it, so within each loop pass they must run after a successful
        /// download.
        /// </summary>
        private AldenoUpdateStream _update;
        #region Constructor

        /// <summary>
        /// Settings, branding strings and data access objects are set up here, before Login reads
        /// UserDAO and before the worker thread reads ServerSettings.
        /// </summary>
        public winMain()
        {
            InitializeComponent();

            ServerSettings.Instance.ReInitialize();

            BrandingUtil.LoadBrandedStringDictionary("lanroDor");

            AldenoServerDataMaster.InitializeDAOInstances();

            // Element 0 of GetCommandLineArgs is the program path, so args[1] is the first real
            // argument. For example, "updater.exe 5.2.1" gives _myVersion "5.2.1". With no
            // argument it stays empty.
            var args = Environment.GetCommandLineArgs();

            if (args.Length > 1)
                _myVersion = args[1];

            // Focusing the password box has to wait for Loaded, because the control cannot take
            // focus while the window is still being constructed.
            Loaded += winMain_Loaded;
        }

        #endregion // Constructor

        #region Variable declaration

        /// <summary>
        /// Replaced on each start. It runs as a background thread, so closing the window ends the
        /// process without waiting for it.
        /// </summary>
        private Thread _workThread;
        /// <summary>
        /// Stays empty until ApplyUpdateFiles succeeds. IsAdditionalUpdate and the final step
        /// message read it only after that point.
        /// </summary>
        private string _finalVersion = string.Empty;
        /// <summary>
        /// When empty or not a version string, Version.TryParse fails in ApplyUpdaterUpdate, and
        /// the updater then tries to update itself from the package.
        /// </summary>
        private string _myVersion = string.Empty;

        private const int waitTimeOut = 32; // wait up to 32 seconds for a service to stop...
        private const int sleepTime = 1000; // sleep for 1 second...
        private const int waitForProgramsToCloseTime = 1000; // sleep for 1 second to give time for the program to close..
        /// <summary>
        /// Matched exactly against Process.ProcessName, which has no ".exe" suffix.
        /// KillServerAndTray kills each of these names, and AreProcessesStillRunning reports
        /// whether any survive.
        /// </summary>
        private List<string> processesToKill = new List<string>
                                                    {
                                                        "aldenoServerService",
                                                        "aldenoTrayAdminUtilities",
                                                        "aldenoSystemTray",
                                                        "aldenoFtsService",
                                                        "aldenoBackupService",
                                                        "aldenoOcrService",
                                                        "aldenoOcrItem",
                                                        "aldenoKillServices",
                                                        "aldenoOcrUtil",
                                                        "aldenoServerUninstaller",
                                                        "aldenoServerWizard",
                                                        "aldenoSystemTrayHelper",
                                                        "aldenoOcrUninstaller",
                                                        "SUU",
                                                        "FREngineProcessor",
                                                        "WorkflowServer",
                                                        "WorkflowEventService"
                                                    };
        /// <summary>
        /// Windows service names opened through ServiceController. They are stopped before an
        /// update and started again by LaunchServerAndTray.
        /// </summary>
        private List<string> serverServices = new List<string>
                                                  {
                                                      "sybeLix 5 Server",
                                                      "sybeLix Backup",
                                                      "sybeLix 5 Indexing",
                                                      "sybeLix 5 OCR"
                                                  };
        /// <summary>
        /// The order matters: InstallWorkflowServices pairs index 0 with WorkflowServer.exe and
        /// index 1 with WorkflowEventService.exe. These services are stopped together with the
        /// server services, but only RunWorkflowServices starts them, and only when workflow is
        /// enabled.
        /// </summary>
        private List<string> workflowServices = new List<string>
                                                    {
                                                        "sybeLix Workflow Host Service",
                                                        "sybeLix Workflow Event Service"
                                                    };

        /// <summary>
        /// Joined with the server install directory in StartTrayProgram and started through the
        /// shell.
        /// </summary>
        private const string trayName = "aldenoSystemTray.exe";

        private const string workflowServerDirectoryName = "WorkflowServer";
        // Private path of workflow server installation
        private string WorkflowServerDirectoryPath
        {
            // For an install directory C:\S this yields C:\S\WorkflowServer, the folder that
            // InstallWorkflowService runs its executables from.
            get { return Path.Combine(AldenoInstalls.Instance.Server.InstallDir, workflowServerDirectoryName); }
        }

        // name of exe file in workflow server installation dir
        private const string workflowServerExeName = "WorkflowServer.exe"; 

        // name of exe file in workflow event service installation dir
        private const string workflowEventServiceExeName = "WorkflowEventService.exe";

        #endregion // Variable declaration

        #region Login
        /// <summary>
        /// Logs the user into the updated if the password matches.
        /// </summary>
        private void Login()
        {
            // Compares the hash of the typed password with the stored hash of the user with id 1.
            // A match proceeds to the update; otherwise the error text is shown and the box is
            // prepared for another attempt.
            var user = UserDAO.Instance.RetrieveUser(1, false);

            // Hidden first so a message from an earlier failed attempt disappears on every new
            // try.
            txtError.Visibility = Visibility.Collapsed;

            if (PasswordHasher.ComputePasswordHash(txtPassword.Password) == user.PasswordHash)
                LoginComplete();
            else
            {
                txtError.Visibility = Visibility.Visible;
                // Focusing and selecting the whole entry lets the user simply retype over the
                // wrong password.
                txtPassword.Focus();
                txtPassword.SelectAll();
            }
        }

        /// <summary>
        /// Runs on the UI thread. It swaps the login panel for the progress panel before starting
        /// the worker, so the progress controls are visible when the first UpdateDisplay call
        /// arrives.
        /// </summary>
        private void LoginComplete()
        {
            pnlLogin.Visibility = Visibility.Collapsed;
            btnLogin.Visibility = Visibility.Collapsed;
            pnlUpdate.Visibility = Visibility.Visible;

            StartProcess();
        }

        private void StartProcess()
        {
            // IsBackground means closing the window, including through CancelUpdate, ends the
            // process even while this thread is still blocked in a message box or a wait.
            _workThread = new Thread(CheckAndDoUpdate) { IsBackground = true };
            _workThread.Start();
        }
        #endregion // Login

        #region Worker Thread Code
        /// <summary>
        /// Starts the same worker as StartProcess and overwrites _workThread.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            _workThread = new Thread(CheckAndDoUpdate) { IsBackground = true };
            _workThread.Start();
        }

        /// <summary>
        /// Asks the remote service for the license's expiry date. It returns false, after showing a
        /// message from the worker thread, when the service cannot be reached or when the date has
        /// already passed.
        /// </summary>
        private bool CheckIfAMPIsCurrent()
        {
            // Only a placeholder. A successful service call overwrites it, and a failed one
            // returns before it is read.
            var ampDate = DateTime.UtcNow;
            var utcNow = DateTime.UtcNow;
            // AMP EXpiration Date Can't be Less than 00:00:00, January 1, 2000.
            var ampError = new DateTime(2000, 1, 1);
            using (var srv = AldenoServiceClient.CreateClient())
            {
                try
                {
                    ampDate = srv.GetAmpExpiration(ServerSettings.Instance.LicenseKey);

                }
                catch (Exception exc)
                {
                    DebugLogger.WriteException(exc);
                    System.Windows.MessageBox.Show(StringExt.GetStringFromResource("UpdaterMainFormUnableToContactServer"), StringExt.GetStringFromResource("UpdaterMainFormUnableToContactServerTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }

            // A returned date on or before 2000-01-01 is treated as no expiry and passes. For
            // example, 1999-12-31 fails the first test and the method returns true. A date of
            // 2020-01-01 with the current time later than it fails the check.
            if ((ampDate > ampError)
                && (utcNow >= ampDate)
                )
            {
                System.Windows.MessageBox.Show(StringExt.GetStringFromResource("UpdaterMainFormAMPIsNotCurrentMessageText"), StringExt.GetStringFromResource("UpdaterMainFormAMPExpiredText"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops every server and workflow service (Union also removes duplicate names), then kills
        /// the listed processes, waits one second and verifies. It returns false after showing an
        /// error if any listed process is still running, and the caller then cancels.
        /// </summary>
        private bool KillServerAndTray()
        {
            // stop services
            foreach (var serviceName in serverServices.Union(workflowServices))
            {
                try
                {
                    // ServiceController raises InvalidOperationException for a service that is not
                    // installed, which is swallowed. StopService's result is ignored; a service
                    // stuck in StopPending is left to the process kill and the check below.
                    StopService(new ServiceController(serviceName));
                }
                catch (InvalidOperationException)
                {
                    //this is ok if the service is not installed
                }
            }

            // kill processes
            foreach (var processName in processesToKill)
            {
                try
                {
                    // A failure to kill one process is only logged, so the remaining names are
                    // still tried. AreProcessesStillRunning below catches any survivors.
                    KillProcess(processName);
                }
                catch (Exception e)
                {
                    DebugLogger.WriteExceptionWithComments(e, processName + " process is still running.");
                }
            }

            // Gives killed processes time to exit before the process list is read again. Without
            // this wait, processes that are still shutting down would still be listed.
            Thread.Sleep(waitForProgramsToCloseTime);

            // check for any still-running programs
            if
                (
                AreProcessesStillRunning()
                )
            {
                // could not kill all processes
                System.Windows.MessageBox.Show(StringExt.GetStringFromResource("UpdaterMainFormProgramsToCloseMessageBoxText"),
                                StringExt.GetStringFromResource("UpdaterMainFormErrorUpdatingServerText"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false; //return and don't update
            }
            return true;
        }

        /// <summary>
        /// Kills every running instance whose ProcessName equals the given name exactly. Kill
        /// throws for a process that cannot be ended, and the caller logs that.
        /// </summary>
        private void KillProcess(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                if (process.ProcessName == processName)
                    process.Kill();
            }
        }

        /// <summary>
        /// Enumerates every process on the machine and returns true at the first one whose name is
        /// in processesToKill. List.Contains compares case-sensitively.
        /// </summary>
        private bool AreProcessesStillRunning()
        {
            foreach (var process in Process.GetProcesses())
            {
                if (processesToKill.Contains(process.ProcessName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// "Backup" is appended directly, so dataDir must end with a separator: "C:\D\" gives
        /// "C:\D\Backup". A file counts when its full path contains ".edb" or ".bak" and it was
        /// written within the last two hours of local time. For example, a file written at 10:00
        /// counts at 11:30 but not at 12:30.
        /// </summary>
        private bool RecentBackup(string dataDir)
        {
            if (Directory.Exists(dataDir + "Backup"))
            {
                foreach (string file in Directory.GetFiles(dataDir + "Backup"))
                {
                    if (file.Contains(".edb") || file.Contains(".bak"))
                    {
                        FileInfo info = new FileInfo(file);
                        if (info.LastWriteTime > DateTime.Now.AddHours(-2))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when a recent backup already exists, when the user declines a backup (after
        /// a warning), or when a new backup is made. It returns false when backing up throws, or
        /// when the selected provider matches neither case in the switch.
        /// </summary>
        private bool BackupSuccessful()
        {
            var backupDir = DirectoryExt.GetSybeLixDataDir();
            // The fallback path ends with a backslash, so RecentBackup and the code below can
            // append "Backup" directly.
            if (! backupDir.IsNotNullOrEmpty())
            {
                backupDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                backupDir = backupDir + "\\sybeLix\\5\\";
            }

            if (!RecentBackup(backupDir))
            {
                // Only a Yes answer creates a backup. Any other answer falls to the warning branch
                // and lets the update continue.
                if (MessageBoxResult.Yes == System.Windows.MessageBox.Show(StringExt.GetStringFromResource("UpdaterMainFormBackupConsent"), StringExt.GetStringFromResource("UpdaterMainFormUpdateAvailableText"), MessageBoxButton.YesNo, MessageBoxImage.Information))
                {
                    var databaseProvider = ServerSettings.Instance.SelectedDatabaseProvider;
                    try
                    {
                        switch (databaseProvider)
                        {
                            // The file list is read before the Backup folder is created. Each .edb
                            // file is copied into "<dataDir>Backup". This backupDir has no
                            // trailing separator, but Substring from the last backslash keeps the
                            // leading one: "C:\D\x.edb" gives "\x.edb", so the copy goes to
                            // "C:\D\Backup\x.edb".
                            case AldenoDatabaseProviderSelection.AldenoDb:
                                string[] files = Directory.GetFiles(backupDir);
                                backupDir += "Backup";
                                if (!Directory.Exists(backupDir))
                                {
                                    Directory.CreateDirectory(backupDir);
                                }
                                foreach (string file in files)
                                {
                                    if (file.Contains(".edb"))
                                    {
                                        if (File.Exists(backupDir + file.Substring(file.LastIndexOf('\\'))))
                                        {
                                            // File.Copy without the overwrite flag throws when the
                                            // target exists, so an older copy is removed first.
                                            File.Delete(backupDir + file.Substring(file.LastIndexOf('\\')));
                                        }
                                        File.Copy(file, backupDir + file.Substring(file.LastIndexOf('\\')));
                                    }
                                }
                                return true;
                            // Makes a full database backup through SQL Server Management Objects
                            // into Backup\Backup.bak under the data directory. The connection is
                            // disconnected in the finally block even when the backup throws.
                            case AldenoDatabaseProviderSelection.MsSql:
                                backupDir += "Backup\\";
                                string backupFile = backupDir + "Backup.bak";
                                if (!Directory.Exists(backupDir))
                                {
                                    Directory.CreateDirectory(backupDir);
                                }

                                // SQL Server appends a new backup set to an existing backup file
                                // by default. Deleting the file first leaves it holding only this
                                // backup.
                                if (File.Exists(backupFile))
                                {
                                    File.Delete(backupFile);
                                }

                                ServerConnection sconnection = new ServerConnection(ServerSettings.Instance.MsSqlServerAddress);
                                Server server = new Server(sconnection);
                                Backup backup = new Backup();
                                backup.Action = BackupActionType.Database;
                                backup.Database = ServerSettings.Instance.MsSqlServerDatabaseName;
                                BackupDeviceItem bd = new BackupDeviceItem(backupFile, DeviceType.File);
                                backup.Devices.Add(bd);
                                try
                                {
                                    backup.SqlBackup(server);
                                }
                                finally
                                {
                                    sconnection.Disconnect();
                                }
                                return true;

                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception from either branch is logged and shown to the user, and
                        // the method returns false so CheckAndDoUpdate restarts the services and
                        // cancels.
                        DebugLogger.WriteExceptionWithComments(e, "Failed during to create a backup of the database!");
                        System.Windows.MessageBox.Show(
                            StringExt.GetStringFromResource("UpdaterMainFormBackupError"),
                            StringExt.GetStringFromResource("UpdaterMainFormUpdateErrorText"), MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    return false;
                }
                else
                {
                    // Declining the backup still returns true, so the update goes ahead without
                    // one after this warning.
                    System.Windows.MessageBox.Show(StringExt.GetStringFromResource("UpdaterMainFormBackupConsentDeny"), StringExt.GetStringFromResource("UpdaterMainFormUpdateAvailableText"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Each workflow service is installed only when it is missing: the &amp;&amp;
        /// short-circuits, so InstallWorkflowService runs only when IsServiceInstalled is false.
        /// The first failed install shows its own message and returns false, and the second service
        /// is not attempted.
        /// </summary>
        private bool InstallWorkflowServices()
        {
            if (!ServiceUtil.IsServiceInstalled(workflowServices[0]) && !InstallWorkflowService(workflowServerExeName))
            {
                System.Windows.MessageBox.Show(
                    StringExt.GetStringFromResource("WorkflowServerServiceInstallError"),
                    StringExt.GetStringFromResource("UpdaterMainFormErrorUpdatingServerText"), MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            if (!ServiceUtil.IsServiceInstalled(workflowServices[1]) && !InstallWorkflowService(workflowEventServiceExeName))
            {
                System.Windows.MessageBox.Show(
                    StringExt.GetStringFromResource("WorkflowServerEventServiceInstallError"),
                    StringExt.GetStringFromResource("UpdaterMainFormErrorUpdatingServerText"), MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the given executable from the workflow server folder with "-i", without a window,
        /// and blocks until it exits. It returns true once the started process exits, whatever its
        /// exit code, and false when it cannot be started or throws.
        /// </summary>
        private bool InstallWorkflowService(string exeName)
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = Path.Combine(WorkflowServerDirectoryPath, exeName);
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.Arguments = "-i";
                p.StartInfo.Verb = "runas";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                if (p.Start())
                {
                    p.WaitForExit();
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                DebugLogger.WriteExceptionWithComments(e, "RENNODEX EXCEPTION");
                return false;
            }
        }
        
        /// <summary>
        /// When workflow is disabled in the settings, both workflow services are disabled and
        /// nothing is started. Otherwise each one is enabled and started. A failure shows a message
        /// naming that service, and the next service is still tried; nothing is returned to the
        /// caller.
        /// </summary>
        private void RunWorkflowServices()
        {
            if(!ServerSettings.Instance.WorkflowEnabled)
            {
                // disable workflow services 
                foreach (var serviceName in workflowServices)
                {
                    ServiceUtil.DisableService(serviceName);
                }

                return;
            }

            foreach (var serviceName in workflowServices)
            {
                bool success = false; 
                try
                {
                    // && short-circuits, so a start is attempted only after EnableService reports
                    // success. An exception is logged and treated as failure.
                    success = ServiceUtil.EnableService(serviceName) && ServiceUtil.TryStartLongRunningService(serviceName);
                }
                catch (Exception e)
                {
                    DebugLogger.WriteExceptionWithComments(e, "Starting services in launchServerAndTray");
                    success = false;
                }

                if (!success)
                {
                    System.Windows.MessageBox.Show(
                        string.Format(StringExt.GetStringFromResource("UpdaterMainFormServerErrorRestartMessageText"),
                                      serviceName), StringExt.GetStringFromResource("UpdaterMainFormUpdateErrorText"), MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Kills leftover processes first, then starts each server service, then the workflow
        /// services, then the tray program. Failures are only reported in message boxes, and the
        /// method returns true whenever it returns normally.
        /// </summary>
        private bool LaunchServerAndTray()
        {
            // Just to make sure that processes are closed
            if (AreProcessesStillRunning())
            {
                // Its result is ignored here. Besides killing processes, it also stops all
                // services again, so the loop below starts from a stopped state.
                KillServerAndTray();
            }
            // restart services
            foreach (var serviceName in serverServices)
            {
                // Starts as true, so a service that is not installed (InvalidOperationException)
                // produces no error message.
                bool success = true; 
                try
                {
                    success = StartService(new ServiceController(serviceName));
                }
                catch (InvalidOperationException)
                {
                    //this is ok if the service is not installed
                }
                catch (Exception e)
                {
                    DebugLogger.WriteExceptionWithComments(e, "Starting services in launchServerAndTray");
                    success = false;
                }
                
                if (!success)
                {
                    System.Windows.MessageBox.Show(string.Format(StringExt.GetStringFromResource("UpdaterMainFormServerErrorRestartMessageText"), serviceName), StringExt.GetStringFromResource("UpdaterMainFormUpdateErrorText"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            RunWorkflowServices();

            if (StartTrayProgram() == false)
            {
                System.Windows.MessageBox.Show(StringExt.GetStringFromResource("UpdaterMainFormTrayErrorText"),
                                StringExt.GetStringFromResource("UpdaterMainFormTrayUpdateErrorText"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return true;
        }

        /// <summary>
        /// Starts the tray program through the shell from the install directory and returns
        /// Process.Start's result. Any exception is logged and counts as false.
        /// </summary>
        private bool StartTrayProgram()
        {
            try
            {
                var exePath = Path.Combine(AldenoInstalls.Instance.Server.InstallDir, trayName);
                var psi = new ProcessStartInfo { FileName = exePath, UseShellExecute = true };
                var p = new Process { StartInfo = psi };
                return p.Start();
            }
            catch (Exception e)
            {
                DebugLogger.WriteExceptionWithComments(e, "RENNODEX EXCEPTION");
                return false;
            }
        }

        /// <summary>
        /// Sends Stop unless the service is already stopped or stopping, then polls once a second
        /// for up to waitTimeOut times. For example, 5 polls in StopPending gives a count of 5 and
        /// true; still pending after 32 polls gives false. Only running out of polls counts as
        /// failure: any other status reached earlier returns true.
        /// </summary>
        static bool StopService(ServiceController serverService)
        {
            if (serverService.Status != ServiceControllerStatus.Stopped)
            {
                if (serverService.Status != ServiceControllerStatus.StopPending)
                    serverService.Stop();
                var tryStopCount = 0;
                while (serverService.Status == ServiceControllerStatus.StopPending &&
                       tryStopCount < waitTimeOut)
                {
                    tryStopCount++;
                    Thread.Sleep(sleepTime);
                    // ServiceController caches the status, so Refresh is needed for the next
                    // Status read in the loop condition to see a change.
                    serverService.Refresh();
                }
                return tryStopCount < waitTimeOut;
            }
            return true;
        }

        /// <summary>
        /// Same polling pattern as StopService, for StartPending: up to 32 one-second polls, with
        /// Refresh between them, and false only when the polls run out.
        /// </summary>
        static bool StartService(ServiceController serverService)
        {
            if (serverService.Status != ServiceControllerStatus.Running)
            {
                if (serverService.Status != ServiceControllerStatus.StartPending)
                    serverService.Start();
                var tryStartCount = 0;
                while (serverService.Status == ServiceControllerStatus.StartPending &&
                       tryStartCount < waitTimeOut)
                {
                    tryStartCount++;
                    Thread.Sleep(sleepTime);
                    serverService.Refresh();
                }
                return tryStartCount < waitTimeOut;
            }
            return true;
        }

        /// <summary>
        /// Fetches the latest version for the license (language "en", major version 5) and compares
        /// it with the installed ServerVersion. It returns true only when the latest version is
        /// newer and the user answers Yes to both the update question and the restart question.
        /// </summary>
        private bool ShouldInstallLatestUpdate()
        {
            var latestVersion = new AldenoUpdateInfo();
            using (var srv = AldenoServiceClient.CreateClient())
            {
                try
                {
                    latestVersion = srv.GetLatestVersion(ServerSettings.Instance.LicenseKey, "en", 5);
                }
                catch (Exception e)
                {
                    DebugLogger.WriteException(e);
                    System.Windows.MessageBox.Show(StringExt.GetStringFromResource("UpdaterMainFormUnableToContactServer"), StringExt.GetStringFromResource("UpdaterMainFormUnableToContactServerTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }

            var serverVersion = ServerSettings.Instance.ServerVersion;

            // Parsing with System.Version compares the parts numerically. For example, installed
            // "5.1.2" against latest "5.1.10" compares 2 < 10 and offers the update. A malformed
            // version string makes new Version throw, and that exception reaches the catch in
            // CheckAndDoUpdate.
            if (latestVersion != null && !string.IsNullOrEmpty(latestVersion.Version) &&
                !string.IsNullOrEmpty(serverVersion) &&
                (new Version(serverVersion) < new Version(latestVersion.Version)))
            {
                if (MessageBoxResult.Yes ==
                    System.Windows.MessageBox.Show(
                        string.Format(StringExt.GetStringFromResource("UpdaterMainFormUpdateIsAvailableText"),
                                      latestVersion.Version,
                                      latestVersion.UpdateMessage), StringExt.GetStringFromResource("UpdaterMainFormUpdateAvailableText"), MessageBoxButton.YesNo, MessageBoxImage.Information))
                {
                    if (MessageBoxResult.Yes ==
                        System.Windows.MessageBox.Show(
                            StringExt.GetStringFromResource("UpdaterMainFormALDENOServerNeedsToRestartText"),
                            StringExt.GetStringFromResource("UpdaterMainFormRestartServerText"), MessageBoxButton.YesNo, MessageBoxImage.Question))
                    {
                        return true;
                    }
                }
            }
            else
            {
                // Reached when nothing newer is reported or a version is missing. Answering No to
                // either question above returns false without this message.
                System.Windows.MessageBox.Show(string.Format(StringExt.GetStringFromResource("UpdaterMainFormCurrentVersionGoodText"), serverVersion), StringExt.GetStringFromResource("UpdaterMainFormServerUpToDateText"), MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return false;
        }

        /// <summary>
        /// Requests the update package for the current ServerVersion and saves it as
        /// Updates\SU&lt;version&gt;.zip under the install directory. It returns false only when
        /// the service returns no update; stream errors propagate.
        /// </summary>
        private bool DownloadUpdateFiles()
        {
            using (var srv = AldenoServiceClient.CreateClient())
            {
                _update = srv.GetLatestUpdate(new AldenoUpdateRequest
                {
                    RegistrationKey = ServerSettings.Instance.LicenseKey,
                    CurrentVersion = ServerSettings.Instance.ServerVersion,
                    Language = "en",
                    MajorVersion = 5
                });

                if (_update == null)
                    return false;
            }
            
            // save update
            var aldenoInstall = AldenoInstalls.Instance.Server.InstallDir;
            var updatesDir = Path.Combine(aldenoInstall, "Updates");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(updatesDir);
            
            var updateFilePath = Path.Combine(updatesDir, CreateUpdateFileName(_update.UpdateInfo.Version));
            //check if the update file exists, and if the zip version is not the same as the executable version
            if (!File.Exists(updateFilePath) || _myVersion.CompareTo(_update.UpdateInfo.Version) != 0)
            {
                if (File.Exists(updateFilePath))
                    File.Delete(updateFilePath);
                using (var file = File.Create(updateFilePath))
                {
                    var sliceSize = 1024000;
                    var buffer = new byte[sliceSize];
                    long slice = 0;
                    // Copies in slices of up to 1024000 bytes until UpdateSizeBytes have been
                    // written. A read of 0 bytes before that point means the stream ended early
                    // and raises EndOfStreamException.
                    while (slice < _update.UpdateSizeBytes)
                    {
                        var count = _update.UpdateData.Read(buffer, 0, sliceSize);
                        if (count == 0)
                            throw new EndOfStreamException();
                        slice += count;
                        file.Write(buffer, 0, count);
                        // For example, 512000 of 2048000 bytes gives 25. UpdateDisplay ignores
                        // 100, so the bar keeps the last value below 100.
                        var percentComplete = ((double)slice / _update.UpdateSizeBytes) * 100;
                        Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay),
                                               UpdateStep.DownloadUpdates, (int)percentComplete);
                    }
                }
            }
            // Closed on both paths, including when an existing file was reused without reading the
            // stream.
            _update.UpdateData.Close();
            return true;
        }

        /// <summary>
        /// When the updater's version is unparsable or older than the package, it extracts only the
        /// "UU.zip" entry into the Updater folder. If that produces UU.zip, it informs the user,
        /// starts Updater\SUU\SUU.exe with the quoted zip path and the version, and returns false
        /// so this run ends. Otherwise it returns true.
        /// </summary>
        private bool ApplyUpdaterUpdate()
        {
            var aldenoInstall = AldenoInstalls.Instance.Server.InstallDir;
            var updaterDir = Path.Combine(aldenoInstall, "Updater");
            //check if there's a UU.zip lying around and delete it.
            var tempUpdaterZip = Path.Combine(updaterDir, "UU.zip");
            // Removing an old UU.zip first means that finding the file after extraction shows it
            // came from this package.
            if (File.Exists(tempUpdaterZip))
                File.Delete(tempUpdaterZip);
            //check the version of the updater let's compare it to the latest version
            var updatesDir = Path.Combine(aldenoInstall, "Updates");
            //move updater out to temporary folder
            Version myVersion;
            if (!Version.TryParse(_myVersion, out myVersion) || myVersion < new Version(_update.UpdateInfo.Version))
            {
                var updateFile = Path.Combine(updatesDir, CreateUpdateFileName(_update.UpdateInfo.Version));
                if (File.Exists(updateFile))
                {
                    var fast = new FastZip();
                    // FastZip.Overwrite.Always replaces existing files. The trailing true also
                    // restores empty directories from the archive.
                    fast.ExtractZip(updateFile, updaterDir, FastZip.Overwrite.Always, s => true, "UU.zip", "", true);
                    if (File.Exists(tempUpdaterZip))
                    {
                        System.Windows.MessageBox.Show(StringExt.GetStringFromResource("UpdaterMainformIfZipFileMessageBoxText"),
                                        StringExt.GetStringFromResource("UpdaterMainFormRestartUpdaterText"), MessageBoxButton.OK, MessageBoxImage.Information);
                        //restart updater
                        var suuPath = Path.Combine(updaterDir, "SUU");
                        suuPath = Path.Combine(suuPath, "SUU.exe");

                        new Process
                        {
                            StartInfo =
                            {
                                FileName = suuPath,
                                Arguments =
                                    string.Format("\"{0}\" {1}", tempUpdaterZip, _update.UpdateInfo.Version),
                                UseShellExecute = true
                            }
                        }.Start();
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Extracts the whole package over the install directory, records the new server and client
        /// versions, saves the settings, and moves client update zips out of the install directory.
        /// It returns false with a message when the package file is missing.
        /// </summary>
        private bool ApplyUpdateFiles()
        {
            // apply update
            var aldenoInstall = AldenoInstalls.Instance.Server.InstallDir;
            var updatesDir = Path.Combine(aldenoInstall, "Updates");
            var updateFile = Path.Combine(updatesDir, CreateUpdateFileName(_update.UpdateInfo.Version));

            if (File.Exists(updateFile))
            {
                var fast = new FastZip();
                fast.ExtractZip(updateFile, aldenoInstall, FastZip.Overwrite.Always, s => true, "", "", true);
            }
            else
            {
                System.Windows.MessageBox.Show(string.Format(StringExt.GetStringFromResource("UpdaterMainFormUpdateReturnInfoMessageBoxText"),
                                              CreateUpdateFileName(_update.UpdateInfo.Version)),
                                StringExt.GetStringFromResource("UpdaterMainFormFileExistsUpdateErrorText"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            ServerSettings.Instance.ServerVersion = _update.UpdateInfo.Version;
            // Derived from the CU*.zip names that were just extracted into the install directory.
            // It must run before CopyClientUpdateFilesToDataDirectory moves those files away.
            ServerSettings.Instance.ClientVersion = GetClientVersionFromUpdateFile(aldenoInstall); // set the client version from the extracted client installer
            ServerSettings.Instance.SaveCacheToDB();

            CopyClientUpdateFilesToDataDirectory(aldenoInstall);

            // Recorded so IsAdditionalUpdate can compare against it and the final step can display
            // it.
            _finalVersion = _update.UpdateInfo.Version;

            return true;
        }

        /// <summary>
        /// Returns true when the service reports a version newer than the one just applied, which
        /// makes CheckAndDoUpdate run another download-and-apply pass. Service and parsing errors
        /// are logged and treated as no further update.
        /// </summary>
        private bool IsAdditionalUpdate()
        {
            using (var srv = AldenoServiceClient.CreateClient())
            {
                try
                {
                    var latestVersion = srv.GetLatestVersion(ServerSettings.Instance.LicenseKey, "en", 5);
                    if (latestVersion == null)
                        return false;
                    return (new Version(_finalVersion) < new Version(latestVersion.Version));
                }
                catch (Exception e)
                {
                    DebugLogger.WriteException(e);
                }
            }
            return false;
        }

        /// <summary>
        /// Moves every CU*.zip from parentDir into the client updates location, replacing files of
        /// the same name. Errors on one file are logged and the rest are still moved; an empty list
        /// does nothing.
        /// </summary>
        private void CopyClientUpdateFilesToDataDirectory(string parentDir)
        {
            string clientUpdateDataDir = DirectoryExt.GetClientUpdatesLocation();
            var clientUpdateFiles = GetClientUpdateFilePaths(parentDir);
            if (clientUpdateFiles.Length > 0)
            {
                foreach (var fileName in clientUpdateFiles)
                {
                    var dest = Path.Combine(clientUpdateDataDir, Path.GetFileName(fileName));
                    try
                    {
                        if (File.Exists(dest))
                            File.Delete(dest);
                        File.Move(fileName, dest);
                    }
                    catch (Exception e)
                    {
                        DebugLogger.WriteExceptionWithComments(e, "RENNODEX EXCEPTION");
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the CU*.zip paths as strings and takes the last one. Every character except digits
        /// and dots is removed, then leading and trailing dots are trimmed. For example,
        /// "CU5.2.1.zip" gives "CU5.2.1", which becomes "5.2.1". It returns an empty string when no
        /// such file exists.
        /// </summary>
        private string GetClientVersionFromUpdateFile(string serverDir)
        {
            var files = GetClientUpdateFilePaths(serverDir);
            if (files.Length > 0)
            {
                Array.Sort(files);
                var fileName = Path.GetFileNameWithoutExtension(files[files.Length - 1]);
                return Regex.Replace(fileName, @"[^\d.]", "").Trim(new char[] { '.' });
            }
            return string.Empty;
        }

        private string[] GetClientUpdateFilePaths(string parentDir)
        {
            // Searches only the top level of parentDir.
            return Directory.GetFiles(parentDir, "CU*.zip");
        }

        private string CreateUpdateFileName(string version)
        {
            // For example, "5.2.1" gives "SU5.2.1.zip". The download, self-update and apply steps
            // all build the name here, so they find the same file.
            return String.Format("SU{0}.zip", version);
        }
        #endregion // Worker Thread Code

        /// <summary>
        /// Runs on the worker thread and does the steps in order. UI changes go through
        /// Dispatcher.BeginInvoke, where a progress of -1 means an indeterminate bar. serverStopped
        /// marks the period when the services are down, so the catch restarts them only then.
        /// </summary>
        private void CheckAndDoUpdate()
        {
            var serverStopped = false;
            try
            {
                Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.CheckAMP, -1);

                if (!CheckIfAMPIsCurrent())
                {
                    Dispatcher.BeginInvoke(new Action(CancelUpdate));
                    return;
                }

                Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.CheckForUpdates, -1);

                if (!ShouldInstallLatestUpdate())
                {
                    Dispatcher.BeginInvoke(new Action(CancelUpdate));
                    return;
                }

                Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.StopServer, -1);

                // Set before the kill so that an exception during or after stopping still restarts
                // the services in the catch.
                serverStopped = true;
                if (!KillServerAndTray())
                {
                    Dispatcher.BeginInvoke(new Action(CancelUpdate));
                    return;
                }

                Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.CreateRestorePoint, -1);

                if (!BackupSuccessful())
                {
                    // The services are already stopped here, so they are started again before the
                    // window closes.
                    LaunchServerAndTray();
                    Dispatcher.BeginInvoke(new Action(CancelUpdate));
                    return;
                }

                // Each pass sends the ServerVersion saved by the previous pass, so it fetches the
                // next package. The loop repeats until IsAdditionalUpdate finds nothing newer.
                do
                {
                    Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.DownloadUpdates, 0);

                    if (!DownloadUpdateFiles())
                    {
                        LaunchServerAndTray();
                        Dispatcher.BeginInvoke(new Action(CancelUpdate));
                        return;
                    }

                    Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.ApplyUpdaterUpdate, -1);

                    // Unlike the other failure branches, this one does not restart the services.
                    // It only closes the window after ApplyUpdaterUpdate has started the separate
                    // updater process.
                    if (!ApplyUpdaterUpdate())
                    {
                        Dispatcher.BeginInvoke(new Action(CancelUpdate));
                        return;
                    }

                    Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.ApplyUpdates, -1);

                    if (!ApplyUpdateFiles())
                    {
                        LaunchServerAndTray();
                        Dispatcher.BeginInvoke(new Action(CancelUpdate));
                        return;
                    }

                    Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.CheckForAdditionalUpdates, -1);
                }
                while (IsAdditionalUpdate());

                // Runs after all packages are extracted, because InstallWorkflowService starts
                // executables from the install directory.
                Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.InstallWorkflowServices, -1);
                if (!InstallWorkflowServices())
                {
                    LaunchServerAndTray();
                    Dispatcher.BeginInvoke(new Action(CancelUpdate));
                    return;
                }

                Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.StartServer, -1);

                // Cleared before launching, so an exception thrown during the launch does not make
                // the catch launch a second time.
                serverStopped = false;
                if (!LaunchServerAndTray())
                {
                    Dispatcher.BeginInvoke(new Action(CancelUpdate));
                    return;
                }

                Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.StartServerWizard, -1);
                // A wizard failure is only logged, and the run still reaches the finished state.
                if (!LaunchServerWizard())
                {
                    DebugLogger.WriteLine("lanroDor", "Error during server wizard usage");
                }
                // zCount is not a real step. UpdateDisplay treats it as the finished state.
                Dispatcher.BeginInvoke(new Action<UpdateStep, int>(UpdateDisplay), UpdateStep.zCount, -1);
            }
            catch (Exception e)
            {
                // The window is not closed on this path. After the message the user closes it, and
                // stopped services have already been restarted.
                DebugLogger.WriteExceptionWithComments(e, "SERVER UPDATE EXCEPTION");
                if (serverStopped)
                    LaunchServerAndTray();
                System.Windows.MessageBox.Show(StringExt.GetStringFromResource("UpdaterMainFormExceptionMessageBoxText"),
                    StringExt.GetStringFromResource("UpdaterMainFormExceptionUpdateErrorText"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Shows a prompt, then starts the server wizard and blocks the worker thread until the
        /// wizard exits. It returns false only when something throws.
        /// </summary>
        private bool LaunchServerWizard()
        {
            try
            {
                System.Windows.MessageBox.Show(StringExt.GetStringFromResource("ReindexPrompt"));
                string exePath = Path.Combine(AldenoInstalls.Instance.Server.InstallDir, "aldenoServerWizard.exe");
                Process cmd = new Process
                                  {
                                      StartInfo = new ProcessStartInfo
                                                      {
                                                          FileName = exePath
                                                      }
                                  };
                cmd.Start();
                cmd.WaitForExit();
                return true;
            }
            catch (Exception e)
            {
                DebugLogger.WriteExceptionWithComments(e, "SERVER UPDATE EXCEPTION");
                return false;
            }
        }

        // Updates the UI to present work being done
        private void UpdateDisplay(UpdateStep step, int progress)
        {
            // Shows the step number as the enum value plus one, out of the value of zCount. For
            // example, a step whose value is 2 shows as step 3.
            txtStep.Text =
                string.Format(StringExt.GetStringFromResource("UpdaterMainFormLblStepText"), (int)step + 1,
                              (int)UpdateStep.zCount);

            // A negative progress makes the bar indeterminate. Values 0 to 99 set the bar, and 100
            // or more leaves the previous value.
            pgbStatus.IsIndeterminate = progress < 0;
            if (progress > -1 && progress < 100)
                pgbStatus.Value = progress;

            switch (step)
            {
                case UpdateStep.CheckForUpdates:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseCheckForUpdatesText");
                    break;
                case UpdateStep.CheckAMP:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseCheckAMPStatus");
                    break;
                case UpdateStep.StopServer:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseStoppingSererText");
                    break;
                case UpdateStep.CreateRestorePoint:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormBackupCreation");
                    break;
                case UpdateStep.DownloadUpdates:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseDownloadUpdatesText");
                    break;
                case UpdateStep.ApplyUpdaterUpdate:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseCheckforUpdaterText");
                    break;
                case UpdateStep.ApplyUpdates:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseApplyUpdatesText");
                    break;
                case UpdateStep.CheckForAdditionalUpdates:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseCheckForUpdatesText");
                    break;
                case UpdateStep.StartServer:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseStartingALDENOServerText");
                    break;
                case UpdateStep.InstallWorkflowServices:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseInstallingWorkflowServicesText");
                    break;
                case UpdateStep.StartServerWizard:
                    txtStatus.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseServerWizard");
                    break;
                // The finished state: the step label is replaced, the version applied last is
                // shown, and the progress bar is hidden.
                case UpdateStep.zCount:
                    txtStep.Text = StringExt.GetStringFromResource("UpdaterMainFormCaseStepText");
                    txtStatus.Text = string.Format(StringExt.GetStringFromResource("UpdaterMainFormALDENOUpdatedVersionText"), _finalVersion);
                    pgbStatus.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        // Cancels the update
        private void CancelUpdate()
        {
            // this delay allows for the update of the version to actually say it is the new version
            Thread.Sleep(20);
            // Closing the main window ends the application; because the worker is a background
            // thread, it does not keep the process alive.
            Close();
        }

        /// <summary>
        /// Puts the cursor in the password box as soon as the window is shown.
        /// </summary>
        private void winMain_Loaded(object sender, RoutedEventArgs e)
        {
            txtPassword.Focus();
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Handle the login request
            Login();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Close the window. The update can not be run.
            Close();
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the password box logs in, the same as clicking the login button.
            if (e.Key == Key.Return || e.Key == Key.Enter)
                Login();
        }

        private void ViewChangesLink_Click(object sender, RoutedEventArgs e)
        {
            // Opens the page in the default browser through the shell.
            Process.Start("http://support.example/articles/major-changes-on-premise");
        }


    }
}
