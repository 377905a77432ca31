/*
 * Checks that Debug_Attach returns Success only after the box it shows is closed. A Windows Forms
 * timer closes every open form every 200 ms while the action waits.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CustomActions.Common.Tests
{
    public class DebugTests
    {
        [Fact]
        public void Debug_Attach_WaitsUntilTheBoxIsClosed()
        {
            int closed = 0;
            // A Windows Forms timer ticks through the message loop, so it fires only while the
            // action pumps messages, for example inside a modal box.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                // Copied first: closing a form changes Application.OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Close();
                    closed++;
                }
            };
            timer.Start();

            ActionResult result = CommonActions.Debug_Attach(new Session(new StringWriter(), ""));
            timer.Stop();

            Assert.Equal(ActionResult.Success, result);
            // Exactly one close means the action showed a single form and returned after it was
            // closed.
            Assert.Equal(1, closed);
        }
    }
}
