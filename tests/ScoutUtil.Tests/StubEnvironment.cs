using ScoutUtil.Utils.TelemetryService;
using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScoutUtil.Tests
{
    /// <summary>
    /// Base of the test classes: before each test's first PowerShell call it points PSModulePath,
    /// PATH, STUB_STATE (a fresh copy of stubs/state.json), STUB_LOG and LocalAppData at stubs/
    /// and temp files, and sets the journal.
    /// </summary>
    public abstract class StubEnvironment
    {
        private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH");

        protected readonly string Temp = Directory.CreateTempSubdirectory().FullName;
        protected readonly string State, Log, JournalPath;

        protected StubEnvironment()
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string stubs = Path.Combine(root, "stubs");
            State = Path.Combine(Temp, "state.json");
            Log = Path.Combine(Temp, "stub.log");
            JournalPath = Path.Combine(Temp, "journal.log");
            File.Copy(Path.Combine(stubs, "state.json"), State);

            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(stubs, "Modules"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "bin") + Path.PathSeparator + OriginalPath);
            Environment.SetEnvironmentVariable("STUB_STATE", State);
            Environment.SetEnvironmentVariable("STUB_LOG", Log);
            Environment.SetEnvironmentVariable("LocalAppData", Temp);
            UploadContext.journal = new Journal(JournalPath);
        }

        /// <summary>Waits for a stand-in started as another process to write STUB_LOG.</summary>
        protected string WaitForLog()
        {
            for (int i = 0; i < 100 && !File.Exists(Log); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllText(Log);
        }
    }
}
