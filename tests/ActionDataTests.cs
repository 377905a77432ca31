/*
 * Checks two session helpers through CommonActions: the version texts derived from ProductVersion,
 * and reading CustomActionData with defaults and typed values.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CustomActions.Common.Tests
{
    public class ActionDataTests
    {
        /// <summary>
        /// "3.205" is expected to give " 3.2" and " 3.2 Update 5", and "3.5" to give " 3" and " 3
        /// Update 5". A non-numeric version must clear both texts.
        /// </summary>
        [Theory]
        [InlineData("3.205", " 3.2", " 3.2 Update 5")]
        [InlineData("3.5", " 3", " 3 Update 5")]
        [InlineData("three", "", "")]
        public void SetVersionTextParameters_SplitsTheMinorNumber(string version, string shortText, string longText)
        {
            var session = new Session(new StringWriter(), "");
            session["ProductVersion"] = version;
            // The stale values prove the action overwrites both properties instead of leaving old
            // text.
            session["VERSION_TEXT_SHORT"] = "stale";
            session["VERSION_TEXT_LONG"] = "stale";

            Assert.Equal(ActionResult.Success, CommonActions.SetVersionTextParameters(session));
            Assert.Equal(shortText, session["VERSION_TEXT_SHORT"]);
            Assert.Equal(longText, session["VERSION_TEXT_LONG"]);
        }

        [Fact]
        public void GetActionData_ReadsDefaultsAndBoolsAndRejectsAnEmptyName()
        {
            var log = new StringWriter();
            var session = new Session(log, "recursive=True");

            // PATH is absent from the data, so the default comes back and the log records the
            // empty value.
            Assert.Equal("none", session.GetActionData(CommonActions.PATH, "none"));
            Assert.Contains("path=(EMPTY)", log.ToString());
            Assert.True(session.GetActionData(CommonActions.RECURSIVE, false));
            // An empty name must throw ArgumentNullException and must not return a default.
            Assert.Throws<ArgumentNullException>(() => session.GetActionData("", ""));
        }
    }
}
