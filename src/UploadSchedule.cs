/*
 * Holds an upload schedule: how often it runs, which day, and the start hour and minute.
 */
namespace ScoutUtil.Utils.Schedule
{
    public enum ScheduleFrequency
    {
        Off,
        Daily,
        Weekly
    }

    public class UploadSchedule
    {
        public ScheduleFrequency frequency;
        public int day;
        public int hour;
        public int minute;
    }
}
