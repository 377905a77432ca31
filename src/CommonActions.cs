/*
 * Provides Windows Installer custom actions that change service settings through sc.exe, stop and
 * start services through ServiceController, end processes, and delete directories and files. Other
 * actions copy the running setup file, run uninstall steps for a bundled SQL Server instance and
 * set version text properties. Most actions read their inputs from CustomActionData through
 * GetActionData, which logs each value and falls back to a default when a key is absent. Missing
 * or invalid inputs and caught exceptions go to the session log, and the action still returns
 * Success so the install goes on. The actions share no state beyond the key constants and
 * SERVICE_TIMEOUT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;

namespace CustomActions.Common
{
    /// <summary>
    /// Every method is a public static entry point marked CustomAction, which the installer calls
    /// with its Session; the class has no instance members.
    /// </summary>
    public class CommonActions
    {
        /// <summary>
        /// Keys looked up in CustomActionData. The installer must pass values under these exact
        /// names, for example serviceName=MyService. Otherwise the action logs the key as empty and
        /// does nothing.
        /// </summary>
        public const string SERVICE_NAME = "serviceName";
        public const string PROCESS_NAME_WAIT_FOR_EXIT = "processNameWaitForExit";
        public const string PROCESS_NAME = "processName";
        public const string PATH = "path";
        public const string FILE_PATH = "filePath";
        public const string RECURSIVE = "recursive";
        public const string ONLY_IF_EMPTY = "onlyIfEmpty";
        /// <summary>
        /// Full path of the SQL Server setup executable that UnInstallSQLServerInstance starts.
        /// </summary>
        public const string SQLEXPRESS_SETUP_PATH  ="C:\\Program Files\\Valnebex\\Launcher\\SQLServer2017Media\\SETUP.EXE";


        #region Service Failure

        /// <summary>
        /// Sets the service's recovery options. sc.exe resets the failure count after 10 seconds
        /// without failures and restarts the service 1 millisecond after each of the first three
        /// failures. sc.exe needs the space after each '=' in its options.
        /// </summary>
        [CustomAction]
        public static ActionResult SetServiceFailure(Session session)
        {
            try
            {
                string serviceName = session.GetActionData(SERVICE_NAME, "");

                if (string.IsNullOrEmpty(serviceName))
                {
                    session.Log(string.Format("SetServiceFailure - '{0}' parameter is empty.", SERVICE_NAME));
                    return ActionResult.Success;
                }

                // A double quote would end the quoted name early and let the rest be read as more
                // sc.exe arguments, so such names are refused.
                if (serviceName.Contains("\""))
                {
                    session.Log(string.Format("SetServiceFailure - '{0}' parameter is invalid.", SERVICE_NAME));
                    return ActionResult.Success;
                }

                var startInfo = new ProcessStartInfo("sc.exe", string.Format("failure \"{0}\" reset= 10 actions= restart/1/restart/1/restart/1", serviceName)) { CreateNoWindow = true, UseShellExecute = false };
                var process = Process.Start(startInfo);
                // The exit code is not read, so only exceptions from starting sc.exe reach the
                // log.
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Uses the same checks as SetServiceFailure, then sets the start type to disabled. A
        /// service that is running keeps running until it is stopped.
        /// </summary>
        [CustomAction]
        public static ActionResult SetServiceDisabled(Session session)
        {
            try
            {
                string serviceName = session.GetActionData(SERVICE_NAME, "");

                if (string.IsNullOrEmpty(serviceName))
                {
                    session.Log(string.Format("SetServiceDisabled - '{0}' parameter is empty.", SERVICE_NAME));
                    return ActionResult.Success;
                }

                if (serviceName.Contains("\""))
                {
                    session.Log(string.Format("SetServiceDisabled - '{0}' parameter is invalid.", SERVICE_NAME));
                    return ActionResult.Success;
                }

                var startInfo = new ProcessStartInfo("sc.exe", string.Format("config \"{0}\" start= disabled", serviceName)) { CreateNoWindow = true, UseShellExecute = false };
                var process = Process.Start(startInfo);
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Sets the start type to automatic after the same checks. The service is not started here;
        /// StartService does that.
        /// </summary>
        [CustomAction]
        public static ActionResult SetServiceAutomatic(Session session)
        {
            try
            {
                string serviceName = session.GetActionData(SERVICE_NAME, "");

                if (string.IsNullOrEmpty(serviceName))
                {
                    session.Log(string.Format("SetServiceAutomatic - '{0}' parameter is empty.", SERVICE_NAME));
                    return ActionResult.Success;
                }

                if (serviceName.Contains("\""))
                {
                    session.Log(string.Format("SetServiceAutomatic - '{0}' parameter is invalid.", SERVICE_NAME));
                    return ActionResult.Success;
                }

                var startInfo = new ProcessStartInfo("sc.exe", string.Format("config \"{0}\" start= auto", serviceName)) { CreateNoWindow = true, UseShellExecute = false };
                var process = Process.Start(startInfo);
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }

        #endregion

        #region Service & Process Manipulation

        /// <summary>
        /// Upper bound for each WaitForStatus call. When the bound passes, WaitForStatus throws a
        /// timeout exception, which is caught and logged. StopService waits twice in the
        /// StartPending case, so that case can take up to 60 seconds.
        /// </summary>
        static TimeSpan SERVICE_TIMEOUT = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Stops the service if it is running, paused or changing state. It can then wait for
        /// processes with a given name to exit.
        /// </summary>
        [CustomAction]
        public static ActionResult StopService(Session session)
        {
            try
            {
                string serviceName = session.GetActionData(SERVICE_NAME, "");
                string processNameToWait = session.GetActionData(PROCESS_NAME_WAIT_FOR_EXIT, "");

                if (string.IsNullOrEmpty(serviceName))
                {
                    session.Log(string.Format("StopService - '{0}' parameter is empty.", SERVICE_NAME));
                    return ActionResult.Success;
                }

                // Constructing the controller does not check the name. Reading Status on an
                // unknown service throws, and the catch below logs it.
                var controller = new ServiceController(serviceName);

                // Stopped, and any state not listed here, leave the service as it is.
                switch (controller.Status)
                {
                    case ServiceControllerStatus.Running:
                    case ServiceControllerStatus.Paused:
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_TIMEOUT);
                        break;

                    case ServiceControllerStatus.StopPending:
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_TIMEOUT);
                        break;

                    // A starting service is allowed to finish starting before Stop is sent, and
                    // then the code waits for Stopped.
                    case ServiceControllerStatus.StartPending:
                        controller.WaitForStatus(ServiceControllerStatus.Running, SERVICE_TIMEOUT);
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_TIMEOUT);
                        break;
                }

                // Runs only when the service steps did not throw, so a timeout above skips the
                // process wait.
                if (!string.IsNullOrEmpty(processNameToWait))
                {
                    // The name is matched without its extension, e.g. 'app' for app.exe, and may
                    // match several processes.
                    var processesToWaitFor = Process.GetProcessesByName(processNameToWait);

                    foreach (var process in processesToWaitFor)
                    {
                        // Each process gets up to 30 seconds, so three lingering processes can
                        // hold setup for 90 seconds. The 30000 here and the 30 in the message
                        // below must be changed together.
                        var exitSuccess = process.WaitForExit(30000);
                        if (!exitSuccess)
                        {
                            session.Log(String.Format("StopService: Process '{0}' is still running. Setup waited for {1} seconds for the process to exit, and it did not. Setup will continue despite the running process.", processNameToWait, 30));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Starts a service that is stopped or stopping. Running, starting and paused services are
        /// left alone, and the action does not wait for the service to reach Running.
        /// </summary>
        [CustomAction]
        public static ActionResult StartService(Session session)
        {
            try
            {
                string serviceName = session.GetActionData(SERVICE_NAME, "");

                if (string.IsNullOrEmpty(serviceName))
                {
                    session.Log(string.Format("StartService - '{0}' parameter is empty.", SERVICE_NAME));
                    return ActionResult.Success;
                }

                var controller = new ServiceController(serviceName);

                switch (controller.Status)
                {
                    case ServiceControllerStatus.Stopped:
                    case ServiceControllerStatus.StopPending:
                        // For Stopped this returns at once. For StopPending it waits up to
                        // SERVICE_TIMEOUT, so Start is not sent to a service that is still
                        // stopping.
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_TIMEOUT);
                        controller.Start();
                        break;
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Kills every process whose name matches, without asking it to close first.
        /// </summary>
        [CustomAction]
        public static ActionResult KillProcess(Session session)
        {
            try
            {
                string processName = session.GetActionData(PROCESS_NAME, "");

                if (string.IsNullOrEmpty(processName))
                {
                    session.Log(string.Format("KillProcess - '{0}' parameter is empty.", PROCESS_NAME));
                    return ActionResult.Success;
                }

                var processes = Process.GetProcessesByName(processName);

                foreach (var process in processes)
                {
                    // A process that denies access or has already exited is logged, and the
                    // remaining processes are still killed.
                    try
                    {
                        process.Kill();
                        // Gives each killed process up to half a second to exit. The result is not
                        // checked, and the loop moves on either way.
                        process.WaitForExit(500);
                    }
                    catch (Exception ex)
                    {
                        session.Log(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }

        #endregion

        #region File operations

        /// <summary>
        /// Deletes a directory. recursive and onlyIfEmpty arrive as text and must read True or
        /// False for the conversion in GetActionData; an absent key means false.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteDirectory(Session session)
        {
            try
            {
                string path = session.GetActionData(PATH, "");
                bool recursive = session.GetActionData(RECURSIVE, false);
                bool onlyIfEmpty = session.GetActionData(ONLY_IF_EMPTY, false);

                if (string.IsNullOrEmpty(path))
                {
                    session.Log(string.Format("DeleteDirectory - '{0}' parameter is empty.", PATH));
                    return ActionResult.Success;
                }

                // With onlyIfEmpty set, a directory holding any file or subdirectory is kept, and
                // the action returns without logging.
                if (onlyIfEmpty)
                {
                    var directory = new DirectoryInfo(path);
                    if (directory.EnumerateDirectories().Any() || directory.EnumerateFiles().Any())
                    {
                        return ActionResult.Success;
                    }
                }

                // Without recursive, a non-empty directory makes this throw. That and a missing
                // directory are logged by the catch below.
                Directory.Delete(path, recursive);
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }
        /// <summary>
        /// Runs an uninstall script from the launcher folder and waits, with no timeout, until it
        /// ends.
        /// </summary>
        [CustomAction]
        public static ActionResult UnInstalledSQL(Session session)
        {
            // Progress is written to a fixed file outside the session log. A log file that can't
            // be written is caught and logged like any other failure.
            string logFile = "E:\\log.txt";
            try
            {
                System.IO.File.AppendAllText(logFile, "Insilde UnInstalledSQL function..........");
                System.IO.File.AppendAllText(logFile, "Insilde UnInstalledSQL function try block \n");

                ProcessStartInfo startInfo = new ProcessStartInfo();
                System.IO.File.AppendAllText(logFile, "Created Object of ProcessStartInfo().... ");
                startInfo.UseShellExecute = true;
                System.IO.File.AppendAllText(logFile, "startInfo.UseShellExecute " + startInfo.UseShellExecute);
                startInfo.WorkingDirectory = "C:\\Program Files\\Valnebex\\Launcher\\";
                System.IO.File.AppendAllText(logFile, "startInfo.WorkingDirectory...... " + startInfo.WorkingDirectory);
                startInfo.FileName = "C:\\Program Files\\Valnebex\\Launcher\\uninstall1.vbs";
                startInfo.Verb = "runas";
                System.IO.File.AppendAllText(logFile, "startInfo.WorkingDirectory" + startInfo.WorkingDirectory);
                System.IO.File.AppendAllText(logFile, "startInfo.FileName ..." + startInfo.FileName);
                // The script is run through cscript. //B runs it in batch mode, without script
                // error or prompt dialogs, and //Nologo drops the banner. The script name is found
                // through the working directory.
                Process p = new Process();
                p.StartInfo.FileName = "cscript";
                p.StartInfo.WorkingDirectory = "C:\\Program Files\\Valnebex\\Launcher\\";
                p.StartInfo.Arguments = "//B //Nologo uninstall1.vbs";
                System.IO.File.AppendAllText(logFile, "Start process......");
                p.Start();
                p.WaitForExit();
                System.IO.File.AppendAllText(logFile, "Completed WaitForExit function......");
                // Close frees the process handle and is reached only after WaitForExit returns.
                p.Close();
                System.IO.File.AppendAllText(logFile, "Close Process function......");
            }
            catch (Exception ex)
            {

                session.Log(ex.ToString());

            }

            return ActionResult.Success;

        }

            #endregion

            #region Debug Actions

            /// <summary>
            /// Shows a message box that holds the custom action until it is closed, which leaves
            /// time to attach a debugger to the process running it.
            /// </summary>
            [CustomAction]
        public static ActionResult Debug_Attach(Session session)
        {
            MessageBox.Show("Attach.");
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult Debug_Break(Session session)
        {
            // Breaks into the debugger attached after Debug_Attach.
            Debugger.Break();
            return ActionResult.Success;
        }

        #endregion

        #region CopyVmsSetupFile

        /// <summary>
        /// Clears old setup files from the destination folder, then copies the running setup
        /// executable into it. The executable's path comes from the AI_SETUPEXEPATH session
        /// property. Without that property the cleanup still runs, but nothing is copied.
        /// </summary>
        [CustomAction]
        public static ActionResult CopyVmsSetupFile(Session session)
        {
            try
            {
                string destinationPath = session.GetActionData(PATH, "");

                if (string.IsNullOrEmpty(destinationPath))
                {
                    session.Log(string.Format("CopyVmsSetupFile - '{0}' parameter is empty.", PATH));
                    return ActionResult.Success;
                }

                session.Log(string.Format("CopyVmsSetupFile - copying VMS setup file to '{0}'...", destinationPath));

                session.Log(string.Format("CopyVmsSetupFile - before copying the setup file, deleting old files from '{0}'...", destinationPath));

                string setupFilePath = session["AI_SETUPEXEPATH"];
                // Full paths the cleanup must not delete. The set stays empty unless setup runs
                // from the destination folder itself.
                var protectedSetupFileNames = new HashSet<string>();
                if (string.IsNullOrEmpty(setupFilePath))
                {
                    session.Log("CopyVmsSetupFile - could not get the current setup file name.");
                }
                else
                {
                    session.Log(string.Format("CopyVmsSetupFile - current setup file name '{0}'.", setupFilePath));
                    string setupDirectory = string.Empty;
                    try
                    {
                        setupDirectory = Path.GetDirectoryName(setupFilePath);
                    }
                    catch (Exception ex)
                    {
                        session.Log(string.Format("CopyVmsSetupFile - could not get the current setup directory. {0}", ex));
                    }

                    // Folder names are compared without regard to case. On a match, the running
                    // setup file is protected, along with the two database export files named with
                    // its product version. For version 5.1.2 these are msi-database-5.1.2.xml and
                    // msi-database-5.1.2.xml.export-done.
                    if (!string.IsNullOrEmpty(setupDirectory) && setupDirectory.ToLower() == destinationPath.ToLower())
                    {
                        session.Log("CopyVmsSetupFile - The setup is running from within the SetupFiles directory.");
                        protectedSetupFileNames.Add(setupFilePath);

                        var setupVersionInfo = FileVersionInfo.GetVersionInfo(setupFilePath);

                        protectedSetupFileNames.Add(Path.Combine(destinationPath, "msi-database-" + setupVersionInfo.ProductVersion + ".xml"));
                        protectedSetupFileNames.Add(Path.Combine(destinationPath, "msi-database-" + setupVersionInfo.ProductVersion + ".xml.export-done"));
                    }
                }

                var di = new DirectoryInfo(destinationPath);
                FileInfo[] files = null;

                try
                {
                    // A folder that can't be listed leaves files null. Deletion is then skipped,
                    // but the copy below is still tried.
                    files = di.GetFiles("*.*");
                }
                catch (Exception ex)
                {
                    session.Log(string.Format("CopyVmsSetupFile - Getting the list of files from '{0}' failed.", destinationPath));
                    session.Log(ex.ToString());
                }

                if (files != null)
                {
                    foreach (FileInfo fi in files)
                    {
                        // Matched by full path, the same form stored in protectedSetupFileNames.
                        if (protectedSetupFileNames.Contains(fi.FullName))
                        {
                            session.Log(String.Format("CopyVmsSetupFile - Skipping deleting file '{0}'.", fi.Name));
                            continue;
                        }
                        try
                        {
                            // A file whose name starts with msi-database-, in any letter case, is
                            // deleted unless it is protected. Any other file is deleted only when
                            // its version resource names the one product checked below.
                            if (fi.Name.ToLower().StartsWith("msi-database-"))
                            {
                                session.Log(String.Format("CopyVmsSetupFile - Deleting file '{0}'.", fi.Name));
                                fi.Delete();
                            }
                            else
                            {
                                // A file without a version resource gives an empty ProductName and
                                // is kept.
                                var fileVersion = FileVersionInfo.GetVersionInfo(fi.FullName);
                                if (fileVersion != null && !string.IsNullOrEmpty(fileVersion.ProductName) && fileVersion.ProductName.ToLower() == "valerus vms")
                                {
                                    session.Log(String.Format("CopyVmsSetupFile - Deleting file '{0}'.", fi.Name));
                                    fi.Delete();
                                }
                                else
                                {
                                    session.Log(String.Format("CopyVmsSetupFile - File '{0}' will not be deleted.", fi.Name));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that can't be read or deleted is logged, and the loop goes on
                            // with the next one.
                            session.Log(String.Format("CopyVmsSetupFile - Failed to delete file '{0}'.", fi.Name));
                            session.Log(ex.ToString());
                        }
                    }
                }

                session.Log(string.Format("CopyVmsSetupFile - before copying the setup file, deleting old files from '{0}'. Done.", destinationPath));
                if (!string.IsNullOrEmpty(setupFilePath))
                {
                    string setupFileDestination = Path.Combine(destinationPath, Path.GetFileName(setupFilePath));
                    // An existing file of the same name is never overwritten. When setup runs from
                    // this folder its own file is already there, so nothing is copied.
                    if (!File.Exists(setupFileDestination))
                    {
                        File.Copy(setupFilePath, setupFileDestination);
                    }
                }
                session.Log(string.Format("CopyVmsSetupFile - copying VMS setup file to '{0}'. Done.", destinationPath));
            }
            catch (Exception ex)
            {
                session.Log("CopyVmsSetupFile - copying VMS setup file. Failed.");
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }

        #endregion

        #region DeleteDesktopShortcut

        /// <summary>
        /// Deletes a fixed-name shortcut from the desktop folder of the user the action runs as.
        /// File.Delete does not throw for a missing file, and any other failure is ignored without
        /// logging.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteDesktopShortcut(Session session)
        {
            try
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string file = Path.Combine(path, "Valerus VMS.lnk");

                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }

        #endregion

        #region VersionTexts

        /// <summary>
        /// Turns ProductVersion into the VERSION_TEXT_SHORT and VERSION_TEXT_LONG properties. It
        /// reads the minor number in two parts: the hundreds give the shown minor version, and the
        /// last two digits give the update number.
        /// </summary>
        [CustomAction]
        public static ActionResult SetVersionTextParameters(Session session)
        {
            session.Log("SetVersionParameters. Version = {0}", session["ProductVersion"]);

            try
            {
                Version v = null;

                // TryParse needs at least major.minor, so '5' or an empty property fails, and both
                // texts are cleared.
                if (Version.TryParse(session["ProductVersion"], out v))
                {
                    int major = v.Major;
                    // E.g. 5.112.3 gives minor 1 and update 12, so the short text is ' 5.1' and
                    // the long text ' 5.1 Update 12'. 5.7 gives ' 5' and ' 5 Update 7', and 5.0
                    // gives ' 5' for both.
                    int minor = v.Minor / 100;
                    int update = v.Minor % 100;
                    // Both texts keep the leading space added here.
                    string versionTextShort = " " + major.ToString();
                    if (minor >= 1)
                    {
                        versionTextShort = string.Format("{0}.{1}", versionTextShort, minor);
                    }
                    string versionTextLong = versionTextShort;
                    if (update > 0)
                    {
                        versionTextLong = string.Format("{0} Update {1}", versionTextLong, update);
                    }
                    session["VERSION_TEXT_SHORT"] = versionTextShort;
                    session["VERSION_TEXT_LONG"] = versionTextLong;
                }
                else
                {
                    session["VERSION_TEXT_SHORT"] = string.Empty;
                    session["VERSION_TEXT_LONG"] = string.Empty;
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }
        #endregion


        /// <summary>
        /// Unlike the others, this action logs nothing and rethrows failures, which makes the
        /// action fail.
        /// </summary>
        [CustomAction]
        public static ActionResult UnInstallSQLServerInstance(Session session)

        {

            try

            {
                Process p = new Process();

                p.StartInfo.RedirectStandardOutput = true;

                p.StartInfo.RedirectStandardError = true;

                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                // Lets the Exited event be raised; no handler is attached in this method.
                p.EnableRaisingEvents = true;
                p.StartInfo.FileName = SQLEXPRESS_SETUP_PATH;

                // The uninstall settings come from the ini file. Standard output and error are
                // redirected and read without being kept, so setup never blocks on a full pipe.
                p.StartInfo.Arguments = "/ConfigurationFile=\"C:\\Program Files\\Valnebex\\Launcher\\UnInstallConfig.ini\"";

                p.Start();
                // Asynchronous reading can begin only after Start; calling either Begin method
                // earlier throws.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Waits with no timeout and does not read the exit code, so an uninstall that ends
                // with an error code still returns Success.
                p.WaitForExit();

            }

            catch (Exception)

            {
                // throw; rethrows the exception whole, so its stack trace still shows where the
                // failure came from.
                throw;


            }

            return ActionResult.Success;

        }

    }


}
