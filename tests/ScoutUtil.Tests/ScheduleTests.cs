/*
 * Checks how the upload schedule is read from the CallHome object in the state file. The default
 * copy gives a weekly schedule on day 1 at 10:30, a daily one takes hour and minute from
 * StartTime, and a disabled one gives Off. setScheduleStatus is also called directly with a
 * hand-built result object.
 */
using ScoutUtil.Utils;
using ScoutUtil.Utils.Schedule;
using System.IO;
using System.Management.Automation;
using Xunit;

namespace ScoutUtil.Tests
{
    public class ScheduleTests : StubEnvironment
    {
        /// <summary>
        /// Overwrites the whole state file with only a CallHome member, so any other keys from the
        /// default copy are gone for the rest of that test.
        /// </summary>
        private void SetCallHome(string callHome)
        {
            File.WriteAllText(State, "{\"CallHome\":" + callHome + "}");
        }

        [Fact]
        public void GetScheduleStatusReadsWeeklySchedule()
        {
            UploadSchedule schedule = PSUtils.GetScheduleStatus();
            Assert.Equal(ScheduleFrequency.Weekly, schedule.frequency);
            Assert.Equal(1, schedule.day);
            Assert.Equal(10, schedule.hour);
            Assert.Equal(30, schedule.minute);
        }

        [Fact]
        public void GetScheduleStatusReadsDailyOrDisabledSchedule()
        {
            // StartTime "23:05:00" is expected to give hour 23 and minute 5.
            SetCallHome("{\"IsEnabled\":true,\"UploadFrequency\":\"Daily\",\"DayOfWeek\":\"Friday\",\"StartTime\":\"23:05:00\"}");
            UploadSchedule schedule = PSUtils.GetScheduleStatus();
            Assert.Equal(ScheduleFrequency.Daily, schedule.frequency);
            Assert.Equal(23, schedule.hour);
            Assert.Equal(5, schedule.minute);

            // With IsEnabled false, no other fields are needed for the frequency to read Off.
            SetCallHome("{\"IsEnabled\":false}");
            Assert.Equal(ScheduleFrequency.Off, PSUtils.GetScheduleStatus().frequency);
        }

        [Fact]
        public void SetScheduleStatusRejectsStartTimeTextAndKeepsFrequencyForOtherText()
        {
            var result = new PSObject();
            result.Properties.Add(new PSNoteProperty("UploadFrequency", "weekly"));
            result.Properties.Add(new PSNoteProperty("DayOfWeek", "Monday"));
            result.Properties.Add(new PSNoteProperty("StartTime", "10:30:00"));
            // A StartTime given as text rather than a TimeSpan makes setScheduleStatus return
            // null.
            Assert.Null(PSUtils.setScheduleStatus(new UploadSchedule(), result));

            // With a TimeSpan of 8:15 the call succeeds. The Daily frequency already on the input
            // is kept, even though the result says "weekly".
            result.Properties["StartTime"].Value = new System.TimeSpan(8, 15, 0);
            UploadSchedule schedule = PSUtils.setScheduleStatus(new UploadSchedule { frequency = ScheduleFrequency.Daily }, result);
            Assert.Equal(ScheduleFrequency.Daily, schedule.frequency);
            Assert.Equal(8, schedule.hour);
            Assert.Equal(15, schedule.minute);
        }
    }
}
