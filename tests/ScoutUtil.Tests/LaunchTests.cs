/*
 * Checks that LaunchUrl and ExploreFile start a process whose arguments can be read back from the
 * STUB_LOG file, and that LaunchUrl journals the URL. An empty URL opens a fixed default article
 * address. A relative file name is resolved against the current directory and passed after
 * "/select,".
 */
using ScoutUtil.Utils;
using System.IO;
using Xunit;

namespace ScoutUtil.Tests
{
    public class LaunchTests : StubEnvironment
    {
        [Fact]
        public void LaunchUrlOpensAndJournalsGivenUrl()
        {
            PSUtils.LaunchUrl("https://example.org/a");
            Assert.Contains("opening https://example.org/a", WaitForLog());
            Assert.Contains("https://example.org/a", File.ReadAllText(JournalPath));
        }

        [Fact]
        public void LaunchUrlOpensDefaultArticleForEmptyUrl()
        {
            PSUtils.LaunchUrl("");
            Assert.Contains("opening https://support.obrotro.com/article/", WaitForLog());
        }

        [Fact]
        public void ExploreFileSelectsFullPath()
        {
            Directory.SetCurrentDirectory(Temp);
            PSUtils.ExploreFile("report.txt");
            Assert.Contains("/select," + Path.Combine(Temp, "report.txt"), WaitForLog());
        }
    }
}
