/*
 * Checks the service, process and scheduled-task actions. HostTest puts programs that record their
 * calls first on PATH. Each sc.exe or schtasks.exe start becomes one line in the log that
 * StubCalls reads, with the program name and each argument in brackets. The expected arrays
 * therefore fix both the argument split and the call order, and an empty array means no program
 * was started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CustomActions.Common.Tests
{
    public class ServiceTests : HostTest
    {
        [Fact]
        public void SetServiceFailure_RestartsAfterEachFailure()
        {
            // The name contains a space and must arrive as one argument, [my svc].
            CommonActions.SetServiceFailure(new Session(Log, "serviceName=my svc"));

            Assert.Equal(new[] { "sc.exe [failure] [my svc] [reset=] [10] [actions=] [restart/1/restart/1/restart/1]" }, StubCalls());
        }

        [Fact]
        public void SetServiceDisabledAndAutomatic_SetTheStartType()
        {
            CommonActions.SetServiceDisabled(new Session(Log, "serviceName=my svc"));
            CommonActions.SetServiceAutomatic(new Session(Log, "serviceName=my svc"));

            // Both calls are appended to one log, so the order disabled-then-auto is checked too.
            Assert.Equal(new[] { "sc.exe [config] [my svc] [start=] [disabled]", "sc.exe [config] [my svc] [start=] [auto]" }, StubCalls());
        }

        [Fact]
        public void ServiceActions_SkipEmptyAndQuotedNames()
        {
            // Each of the three actions gets empty data and then a name with a double quote. Both
            // must return Success without starting sc.exe.
            foreach (var action in new Func<Session, ActionResult>[] { CommonActions.SetServiceFailure, CommonActions.SetServiceDisabled, CommonActions.SetServiceAutomatic })
            {
                Assert.Equal(ActionResult.Success, action(new Session(Log, "")));
                Assert.Equal(ActionResult.Success, action(new Session(Log, "serviceName=my\"svc")));
            }

            // Three of each message, one per action, prove that every action logged both
            // rejections.
            Assert.Equal(3, Regex.Matches(Log.ToString(), "'serviceName' parameter is empty").Count);
            Assert.Equal(3, Regex.Matches(Log.ToString(), "'serviceName' parameter is invalid").Count);
            Assert.Empty(StubCalls());
        }

        [Fact]
        public void StopAndStartService_SkipAnEmptyName()
        {
            // These two actions are checked only through their log messages and return value.
            Assert.Equal(ActionResult.Success, CommonActions.StopService(new Session(Log, "")));
            Assert.Equal(ActionResult.Success, CommonActions.StartService(new Session(Log, "")));

            Assert.Contains("StopService - 'serviceName' parameter is empty.", Log.ToString());
            Assert.Contains("StartService - 'serviceName' parameter is empty.", Log.ToString());
        }

        [Fact]
        public void KillProcess_EndsEveryProcessOfThatName()
        {
            // Mono names a process after its file, so a copy of sleep under a name of this test's
            // own is never confused with another process on the machine.
            string name = "kp" + Process.GetCurrentProcess().Id;
            string program = Path.Combine(Scratch, name);
            // The copy runs /bin/sleep, so both processes would live 60 seconds on their own.
            File.Copy("/bin/sleep", program);
            var processes = new[]
            {
                Process.Start(new ProcessStartInfo(program, "60") { UseShellExecute = false }),
                Process.Start(new ProcessStartInfo(program, "60") { UseShellExecute = false })
            };

            CommonActions.KillProcess(new Session(Log, "processName=" + name));

            // Each process must exit within 5 seconds, well short of its 60-second sleep, so the
            // action must have ended both.
            Assert.All(processes, process => Assert.True(process.WaitForExit(5000)));
        }

        [Fact]
        public void TaskSchedular_CreatesAndDeletesALogonTask()
        {
            // The file path has spaces and is expected inside quotes as a single /TR argument. The
            // task runs at logon with the highest run level.
            TaskSchedular.TaskSchedular_Create(new Session(Log, "taskSchedularName=My Task;filePath=/opt/my app/run.sh"));
            TaskSchedular.TaskSchedular_Delete(new Session(Log, "taskSchedularName=My Task"));

            Assert.Equal(new[]
            {
                "schtasks.exe [/Create] [/TN] [My Task] [/SC] [ONLOGON] [/TR] [\"/opt/my app/run.sh\"] [/RL] [HIGHEST]",
                "schtasks.exe [/Delete] [/TN] [My Task] [/f]"
            }, StubCalls());
        }

        [Fact]
        public void TaskSchedular_Create_SkipsAnEmptyFilePathAndQuotes()
        {
            // The first call lacks filePath and must log it. The second has a quote in the task
            // name; neither may start schtasks.exe.
            TaskSchedular.TaskSchedular_Create(new Session(Log, "taskSchedularName=My Task"));
            TaskSchedular.TaskSchedular_Create(new Session(Log, "taskSchedularName=My\"Task;filePath=/run.sh"));

            Assert.Contains("'filePath' parameter is empty", Log.ToString());
            Assert.Empty(StubCalls());
        }
    }
}
