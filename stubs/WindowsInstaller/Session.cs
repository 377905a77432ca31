// Stand-in for Windows Installer's session API: the session that the installer hands to each
// custom action, with only what the custom actions and the example call.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    /// <summary>
    /// The inputs of a deferred action, built from the installer's data string
    /// "key1=value1;key2=value2".
    /// </summary>
    public class CustomActionData : Dictionary<string, string>
    {
        public CustomActionData(string data)
        {
            foreach (string pair in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keyAndValue = pair.Split(new[] { '=' }, 2);
                this[keyAndValue[0]] = keyAndValue.Length > 1 ? keyAndValue[1] : "";
            }
        }
    }

    public class Session
    {
        private readonly TextWriter log;

        public Session(TextWriter log, string customActionData, Database database = null)
        {
            this.log = log;
            CustomActionData = new CustomActionData(customActionData);
            Database = database;
        }

        public CustomActionData CustomActionData { get; }

        public Database Database { get; }

        /// <summary>
        /// Every property set in this session, for the host to read when the action returns.
        /// </summary>
        public IDictionary<string, string> Properties { get; } = new SortedDictionary<string, string>();

        /// <summary>
        /// A property that was never set reads as an empty string, as in Windows Installer.
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return Properties.TryGetValue(property, out value) ? value : "";
            }
            set
            {
                Properties[property] = value;
            }
        }

        public void Log(string message)
        {
            log.WriteLine(message);
        }

        public void Log(string format, params object[] args)
        {
            log.WriteLine(format, args);
        }
    }
}
