/*
 * Runs the SQL uninstall actions with the current folder switched to Scratch, so their fixed
 * Windows paths become files under the scratch folder. SetupFile is the setup path with
 * backslashes turned into slashes, and Launcher is the folder two levels above it. The constructor
 * switches folders, and Dispose switches back before HostTest's Dispose deletes Scratch. The
 * process is therefore never left in a deleted folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CustomActions.Common.Tests
{
    /// <summary>
    /// Lays out the actions' fixed Windows paths as Mono maps them, under a scratch current folder.
    /// </summary>
    public class UninstallTests : HostTest
    {
        /// <summary>
        /// For a path such as "A\B\C\SETUP.EXE", SetupFile is "A/B/C/SETUP.EXE" and Launcher is
        /// "A/B".
        /// </summary>
        private static readonly string SetupFile = CommonActions.SQLEXPRESS_SETUP_PATH.Replace('\\', '/');
        private static readonly string Launcher = Path.GetDirectoryName(Path.GetDirectoryName(SetupFile));
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the folder before
        /// it is switched.
        /// </summary>
        private readonly string currentFolder = Environment.CurrentDirectory;

        public UninstallTests()
        {
            Environment.CurrentDirectory = Scratch;
        }

        public override void Dispose()
        {
            Environment.CurrentDirectory = currentFolder;
            base.Dispose();
        }

        [Fact]
        public void UnInstalledSQL_RunsTheScriptInTheLauncherFolder()
        {
            // Mono keeps the working folder's last backslash in its name.
            Directory.CreateDirectory(Launcher + "\\");
            // The script is placed in the folder whose name ends in a backslash, where the action
            // is expected to look.
            File.WriteAllText(Path.Combine(Launcher + "\\", "uninstall1.vbs"), "");

            Assert.Equal(ActionResult.Success, CommonActions.UnInstalledSQL(new Session(Log, "")));

            // cscript must run uninstall1.vbs in the launcher folder. The action's log file,
            // created under the scratch folder, must record the end of the wait.
            Assert.Equal(new[] { $"cscript [//B] [//Nologo] [uninstall1.vbs] in [{Scratch}/{Launcher}\\]" }, StubCalls());
            Assert.Contains("Completed WaitForExit function......", File.ReadAllText("E:\\log.txt"));
        }

        [Fact]
        public void UnInstalledSQL_LogsAnUnwritableLogFile()
        {
            // A directory with the log file's name makes writing it fail. The action is expected
            // to log that, start no script and still return Success.
            Directory.CreateDirectory("E:\\log.txt");

            Assert.Equal(ActionResult.Success, CommonActions.UnInstalledSQL(new Session(Log, "")));

            Assert.Contains("log.txt", Log.ToString());
            Assert.Empty(StubCalls());
        }

        [Fact]
        public void UnInstallSQLServerInstance_RunsSetupWithTheConfigurationFile()
        {
            // Mono looks for the program under its literal Windows name, then starts it under the
            // name it maps that to.
            Directory.CreateDirectory(Path.GetDirectoryName(SetupFile));
            File.Copy(Path.Combine(StubsBin, "SETUP.EXE"), SetupFile);
            // Both copies are needed, one under each name that Mono uses for the program.
            File.Copy(Path.Combine(StubsBin, "SETUP.EXE"), CommonActions.SQLEXPRESS_SETUP_PATH);

            Assert.Equal(ActionResult.Success, CommonActions.UnInstallSQLServerInstance(new Session(Log, "")));

            // The configuration file path is built from Launcher with backslashes.
            Assert.Equal(new[] { $"SETUP.EXE [/ConfigurationFile={Launcher.Replace('/', '\\')}\\UnInstallConfig.ini]" }, StubCalls());
        }

        [Fact]
        public void UnInstallSQLServerInstance_ReturnsWhenSetupWritesMoreThanAPipeHolds()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SetupFile));
            File.Copy(Path.Combine(StubsBin, "SETUP.EXE"), SetupFile);
            // The script writes 100000 lines each to stdout and stderr, more than a pipe buffer
            // holds. The action can only return if both streams are read while it waits.
            File.WriteAllText(SetupFile, "#!/bin/sh\nseq 100000\nseq 100000 >&2\n");
            File.Copy(SetupFile, CommonActions.SQLEXPRESS_SETUP_PATH);

            var uninstall = Task.Run(() => CommonActions.UnInstallSQLServerInstance(new Session(Log, "")));

            // The 30-second limit turns a blocked action into a failure and keeps the test from
            // hanging.
            Assert.True(uninstall.Wait(30000));
        }

        [Fact]
        public void UnInstallSQLServerInstance_WithoutSetup_ThrowsFromProcessStart()
        {
            // With no setup file the start fails. The exception must escape the action with
            // Process.Start on its stack.
            var ex = Assert.ThrowsAny<Exception>(() => CommonActions.UnInstallSQLServerInstance(new Session(Log, "")));

            Assert.Contains("Process.Start", ex.StackTrace);
        }
    }
}
