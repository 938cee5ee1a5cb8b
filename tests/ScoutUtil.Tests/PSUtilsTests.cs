/*
 * Runs the PowerShell helpers against the local engine and the prepared environment. It covers
 * success checks by error stream or by an expected substring, cancellation, script parameters,
 * joined output, the engine version, environment lookup, file renames, and failing registry and
 * remote jobs. Each test instance gets a fresh temp directory and journal from the base
 * constructor, so journal assertions see only that test's entries.
 */
using ScoutUtil.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Threading;
using Xunit;

namespace ScoutUtil.Tests
{
    public class PSUtilsTests : StubEnvironment
    {
        [Fact]
        public void ExecutePSCommandChecksErrorsOrSuccessString()
        {
            Assert.True(PSUtils.ExecutePSCommand(new PSCommand().AddCommand("Write-Output").AddArgument("Hello World")));
            // "WORLD" matches "Hello World", so the expected-string check ignores case.
            Assert.True(PSUtils.ExecutePSCommand(new PSCommand().AddCommand("Write-Output").AddArgument("Hello World"), "WORLD"));
            Assert.False(PSUtils.ExecutePSCommand(new PSCommand().AddCommand("Write-Output").AddArgument("Hello"), "World"));
            // Anything written to the error stream fails the command even when no expected string
            // is given.
            Assert.False(PSUtils.ExecutePSCommand(new PSCommand().AddCommand("Write-Error").AddArgument("failed")));
        }

        [Fact]
        public void CancelledTokenStopsLongCommand()
        {
            // A 300 ms token against a 60 s sleep. The 30 s bound below tolerates a slow engine
            // start but fails if the sleep runs to the end.
            var source = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            DateTime start = DateTime.Now;
            Assert.Throws<OperationCanceledException>(
                () => PSUtils.ExecutePSCommand(new PSCommand().AddCommand("Start-Sleep").AddArgument(60), source.Token));
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void ExecutePSScriptPassesParametersAndChecksResult()
        {
            string file = Path.Combine(Temp, "out.txt");
            // The dictionary keys bind to the script's param names, here $Path and $Text.
            Assert.True(PSUtils.ExecutePSScript("param($Path, $Text) Set-Content -Path $Path -Value $Text",
                new Dictionary<string, string> { { "Path", file }, { "Text", "written" } }));
            Assert.Equal("written", File.ReadAllText(file).Trim());
            Assert.True(PSUtils.ExecutePSScript("'state: ready'", "Ready"));
            Assert.False(PSUtils.ExecutePSScript("Write-Error 'failed'"));
            Assert.True(PSUtils.ExecutePSScript(new PSCommand().AddCommand("Get-Date")));
            // Get-Item on a missing path writes an error, so the PSCommand overload reports false.
            Assert.False(PSUtils.ExecutePSScript(new PSCommand().AddCommand("Get-Item").AddArgument(Path.Combine(Temp, "missing"))));
        }

        [Fact]
        public void GetPSScriptOutputJoinsOutputOrGivesEmptyOnError()
        {
            // Output items are joined with single spaces, so 1..3 becomes "1 2 3".
            Assert.Equal("1 2 3", PSUtils.GetPSScriptOutput("1..3"));
            // Any error discards all output, so the "1" written before the error is lost and the
            // result is "".
            Assert.Equal("", PSUtils.GetPSScriptOutput("1; Write-Error 'failed'"));
        }

        [Fact]
        public void CheckPSVersionGivesEngineMajorVersion()
        {
            Assert.Equal(PSVersionInfo.PSVersion.Major, PSUtils.CheckPSVersion());
        }

        [Fact]
        public void GetLocalAppDataDirReadsEnvironment()
        {
            // The base constructor points LocalAppData at Temp.
            Assert.Equal(Temp, PSUtils.GetLocalAppDataDir());
        }

        [Fact]
        public void RenameFileMovesFileOrFailsForMissingOne()
        {
            string source = Path.Combine(Temp, "a.txt"), target = Path.Combine(Temp, "b.txt");
            File.WriteAllText(source, "content");
            Assert.True(PSUtils.RenameFile(source, target));
            Assert.False(File.Exists(source));
            Assert.Equal("content", File.ReadAllText(target));

            // The source no longer exists after the first rename, so the second returns false and
            // writes a "RenameFile failed" journal entry.
            Assert.False(PSUtils.RenameFile(source, target));
            Assert.Contains("RenameFile failed", File.ReadAllText(JournalPath));
        }

        [Fact]
        public void RegistryAndRemoteJobsFailCleanly()
        {
            // Failures come back as "" for the install directory and version, and as null for the
            // console directory.
            Assert.Equal("", PSUtils.GetTelemetryInstallDir("no-such-host"));
            Assert.Contains("GetTelemetryInstallDir failed", File.ReadAllText(JournalPath));
            Assert.Equal("", PSUtils.GetTelemetryVersion());
            Assert.Null(PSUtils.GetPVSConsoleTargetDir(null, CancellationToken.None));
        }
    }
}
