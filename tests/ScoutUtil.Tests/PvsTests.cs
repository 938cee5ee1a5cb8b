/*
 * Drives GetPVSTaskState and StopPvsTask against the Get-PvsTask and Stop-PvsTask cmdlets built
 * into the test output folder. Task states come from the per-test copy of state.json, so a stop in
 * one test never affects another. The tests expect task 7 to start as Started, task 8 to be
 * Completed, and task 9 to be absent.
 */
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ScoutUtil.Tests
{
    public class PvsTests : StubEnvironment
    {
        // The snap-in stand-in is built beside the tests.
        private static readonly string SnapIn = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        [Fact]
        public void StopPvsTaskCancelsStartedTask()
        {
            // Stopping moves task 7 from Started to Cancelled, and the state file shows the change
            // on the next read.
            Assert.Equal(PVSCollectionState.Started, PSUtils.GetPVSTaskState(SnapIn, 7, null, CancellationToken.None));
            Assert.True(PSUtils.StopPvsTask(SnapIn, 7, null));
            Assert.Equal(PVSCollectionState.Cancelled, PSUtils.GetPVSTaskState(SnapIn, 7, null, CancellationToken.None));
        }

        [Fact]
        public void GetPVSTaskStateReadsCompletedOrUnknownTask()
        {
            Assert.Equal(PVSCollectionState.Completed, PSUtils.GetPVSTaskState(SnapIn, 8, null, CancellationToken.None));
            // An absent task reads as Unknown, and stopping it returns false.
            Assert.Equal(PVSCollectionState.Unknown, PSUtils.GetPVSTaskState(SnapIn, 9, null, CancellationToken.None));
            Assert.False(PSUtils.StopPvsTask(SnapIn, 9, null));
        }
    }
}
