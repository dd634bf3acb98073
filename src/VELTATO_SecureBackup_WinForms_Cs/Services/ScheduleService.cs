using System;

namespace BackupApp.Services
{
    public class ScheduleService
    {
        public bool ApplySchedule(bool enabled, string time, Action<string> log)
            => throw new NotImplementedException("issue 8: The schedule");
    }
}
