/*
 * Creates and deletes a Windows scheduled task by running schtasks.exe with a task name and file
 * path taken from CustomActionData. Both actions log missing parameters, or parameters that
 * contain quotes, and stop early. Exceptions from starting schtasks.exe are logged rather than
 * failing the install.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.Linq;



namespace CustomActions.Common
{
    public class TaskSchedular
    {


        /// <summary>
        /// CustomActionData key for the task name; the file path uses FILE_PATH from CommonActions.
        /// </summary>
        public const string TASK_SCHEDULAR_NAME = "taskSchedularName";

        /// <summary>
        /// The parameters are checked in order, so a missing name is reported even when the path is
        /// also missing.
        /// </summary>
        [CustomAction]
        public static ActionResult TaskSchedular_Create(Session session)
        {
            string taskSchedularName = session.GetActionData(TASK_SCHEDULAR_NAME, "");
            string filePath = session.GetActionData(CommonActions.FILE_PATH, "");

            if (string.IsNullOrEmpty(taskSchedularName))
            {
                session.Log($"TaskSchedular_Create - '{TASK_SCHEDULAR_NAME}' parameter is empty.");
                return ActionResult.Success;
            }

            if (string.IsNullOrEmpty(filePath))
            {
                session.Log($"TaskSchedular_Create - '{CommonActions.FILE_PATH}' parameter is empty.");
                return ActionResult.Success;
            }

            // A double quote in either value would close its quoted argument early, so such values
            // are refused.
            if (taskSchedularName.Contains("\"") || filePath.Contains("\""))
            {
                session.Log("TaskSchedular_Create - parameters are invalid.");
                return ActionResult.Success;
            }

            try
            {
                // Runs the file at every user logon with highest privileges. The path is quoted
                // within the task's command too, so a path with spaces runs whole. A task that
                // already exists makes schtasks fail rather than replace it, and the exit code is
                // not checked.
                var arguments = $@"/Create /TN ""{taskSchedularName}"" /SC ONLOGON /TR ""\""{filePath}\"""" /RL HIGHEST";

                // E.g. the name Startup and the path C:\Tools\run.exe give /Create /TN "Startup"
                // /SC ONLOGON /TR "\"C:\Tools\run.exe\"" /RL HIGHEST. The using block frees the
                // process handle once schtasks ends.
                using (var process = Process.Start(new ProcessStartInfo("schtasks.exe", arguments) { CreateNoWindow = true, UseShellExecute = false }))
                {
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes the named task, and /f skips the schtasks confirmation prompt. A task that does
        /// not exist only makes schtasks exit with an error code, which is not read.
        /// </summary>
        [CustomAction]
        public static ActionResult TaskSchedular_Delete(Session session)
        {
            string taskSchedularName = session.GetActionData(TASK_SCHEDULAR_NAME, "");

            if (string.IsNullOrEmpty(taskSchedularName))
            {
                session.Log($"TaskSchedular_Delete - '{TASK_SCHEDULAR_NAME}' parameter is empty.");
                return ActionResult.Success;
            }

            if (taskSchedularName.Contains("\""))
            {
                session.Log($"TaskSchedular_Delete - '{TASK_SCHEDULAR_NAME}' parameter is invalid.");
                return ActionResult.Success;
            }

            try
            {
                var arguments = $@"/Delete /TN ""{taskSchedularName}"" /f";

                using (var process = Process.Start(new ProcessStartInfo("schtasks.exe", arguments) { CreateNoWindow = true, UseShellExecute = false }))
                {
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }

            return ActionResult.Success;
        }

    }
}
