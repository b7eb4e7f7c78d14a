using System.Data;
using System.Data.SqlClient;
using Xunit;

// The jobs share the service's globals and one database, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RWSchedulerService1.Tests
{
    /// <summary>
    /// The tests' own statements, over the service's connection from RWSCC.txt.
    /// </summary>
    static class Db
    {
        public static void Reset()
        {
            Exec("TRUNCATE Schedules, ScheduledTasks, SchedulerLog, SchedulerDebugLog, WizImpConfig, WizImpMappings, " +
                 "TempUpload, BankTransaction, GLTransaction, SchedImpError, RecWizRanks, RecWizFilterJoin, " +
                 "RecWizFilterNonJoin, AutoMatchRanks, AutoMatchFilterJoin, AutoMatchFilterNonJoin, AppLog RESTART IDENTITY CASCADE");
        }

        public static void Exec(string sql, params object[] values)
        {
            using (SqlConnection conn = sMainFunc.DBconnect())
            {
                conn.Open();
                Command(conn, sql, values).ExecuteNonQuery();
            }
        }

        public static DataTable Query(string sql, params object[] values)
        {
            var dt = new DataTable();
            using (SqlConnection conn = sMainFunc.DBconnect())
            {
                new SqlDataAdapter(Command(conn, sql, values)).Fill(dt);
            }
            return dt;
        }

        // The values take the names @p0, @p1, ... in order.
        static SqlCommand Command(SqlConnection conn, string sql, object[] values)
        {
            var cmd = new SqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd;
        }
    }
}
