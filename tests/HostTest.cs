using System;
using System.IO;
using Xunit;

// The tests change PATH, environment variables and the current folder, which the whole process
// shares, so they must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomActions.Common.Tests
{
    /// <summary>
    /// Gives each test a scratch folder and a session log, and puts the stand-ins in stubs/bin
    /// first on PATH with STUBS_LOG in the scratch folder, so the Windows programs that the
    /// actions start are recorded.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected static readonly string StubsBin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin"));
        protected readonly string Scratch = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        protected readonly StringWriter Log = new StringWriter();
        private readonly string path = Environment.GetEnvironmentVariable("PATH");

        protected HostTest()
        {
            Environment.SetEnvironmentVariable("PATH", StubsBin + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("STUBS_LOG", Path.Combine(Scratch, "stubs.log"));
        }

        protected string[] StubCalls()
        {
            string file = Path.Combine(Scratch, "stubs.log");
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("STUBS_LOG", null);
            Directory.Delete(Scratch, true);
        }
    }
}
