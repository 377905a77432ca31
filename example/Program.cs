/*
 * Runs one custom action outside the installer and reports what it did. Four arguments that start
 * with ExtractDatabase load a folder of .idt files and write it to a file in the named format. Any
 * other command line is resolved by reflection to a public static method marked
 * CustomActionAttribute on CommonActions or TaskSchedular. That method is invoked with a session
 * built from the remaining arguments, and the result and every property are printed afterwards.
 * The exit code is 0 only when the action returns Success.
 */
using System;
using System.Linq;
using System.Reflection;
using CustomActions.Common;
using Microsoft.Deployment.WindowsInstaller;

namespace Example
{
    /// <summary>
    /// Plays Windows Installer's part: makes a session and calls one custom action with it.
    ///   Example.exe ACTION [CUSTOMACTIONDATA] [NAME=VALUE]...
    ///   Example.exe ExtractDatabase FOLDER OUTPUTFILE FORMAT
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "ExtractDatabase")
            {
                new Session(Console.Out, "", new Database(args[1])).ExtractDatabase(args[2], args[3]);
                return 0;
            }

            // CommonActions is searched before TaskSchedular, so a name found on both runs the
            // CommonActions method. With no arguments the ?? turns the missing name into "", which
            // matches no method and leads to the unknown-action message.
            MethodInfo action = new[] { typeof(CommonActions), typeof(TaskSchedular) }
                .Select(type => type.GetMethod(args.FirstOrDefault() ?? "", BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(method => method != null && method.IsDefined(typeof(CustomActionAttribute)));
            if (action == null)
            {
                Console.WriteLine(string.Format("Unknown custom action '{0}'.", args.FirstOrDefault()));
                return 1;
            }

            // The second argument is the CustomActionData string, such as
            // "path=C:\x;recursive=True"; without it the data is empty.
            var session = new Session(Console.Out, args.Length > 1 ? args[1] : "");
            foreach (string[] property in args.Skip(2).Select(arg => arg.Split(new[] { '=' }, 2)))
            {
                // Each argument splits at its first '=' only, so "A=b=c" sets A to "b=c" and a
                // bare "A" sets it to "". A later duplicate overwrites an earlier one.
                session[property[0]] = property.Length > 1 ? property[1] : "";
            }

            ActionResult result;
            try
            {
                // Invoke wraps anything the action throws in TargetInvocationException, so the
                // inner exception is printed to show the action's own error.
                result = (ActionResult)action.Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine(ex.InnerException);
                return 1;
            }

            Console.WriteLine(string.Format("{0}: {1}", action.Name, result));
            // This lists the command-line properties as well as those the action set, in sorted
            // key order.
            foreach (var property in session.Properties)
            {
                Console.WriteLine(string.Format("{0}={1}", property.Key, property.Value));
            }
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
