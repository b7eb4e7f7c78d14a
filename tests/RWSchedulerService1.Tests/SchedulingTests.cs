using System;
using System.Data;
using System.Linq;
using Xunit;

namespace RWSchedulerService1.Tests
{
    public class SchedulingTests
    {
        [Fact]
        public void EachTickRunsTheEarliestDueTaskOnceADay()
        {
            Db.Reset();
            // A task type that runs nothing: neither Import nor Reconciliation.
            // Job 9's time of day has not come yet.
            Db.Exec("INSERT INTO Schedules (JobId, TaskType, TimeOfDay) VALUES (@p0, @p1, @p2), (@p3, @p1, @p4), (@p5, @p1, @p6)",
                7, "Report", "00:00:01", 8, "00:00:00", 9, "23:59:59.999");

            // The first tick creates today's tasks for jobs 7 and 8 but not 9, and runs only job
            // 8, whose time is earliest.
            sMainFunc.RWRunScheduledTasks();
            Assert.Equal(new[] { "7:False", "8:True" }, Tasks());

            // The second tick runs job 7, the one due task left.
            sMainFunc.RWRunScheduledTasks();
            Assert.Equal(new[] { "7:True", "8:True" }, Tasks());
            DataTable log = Db.Query("SELECT t.JobId, l.Result FROM SchedulerLog l JOIN ScheduledTasks t ON t.Id = l.TaskId ORDER BY l.Id");
            Assert.Equal(new[] { "8:Run Schedule Task Completed", "7:Run Schedule Task Completed" },
                log.Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1]));

            // A third tick makes no second task for today and writes no third log row.
            sMainFunc.RWRunScheduledTasks();
            Assert.Equal(2, Tasks().Length);
            Assert.Equal(2, Db.Query("SELECT * FROM SchedulerLog").Rows.Count);
        }

        static string[] Tasks()
        {
            // Only today's tasks count, since each job gets one task a day.
            return Db.Query("SELECT JobId, IsBusy FROM ScheduledTasks WHERE DueTime::date = current_date ORDER BY JobId")
                .Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1]).ToArray();
        }
    }
}
