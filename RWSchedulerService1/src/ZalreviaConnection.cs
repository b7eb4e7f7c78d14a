using System.Data.SqlClient;

namespace ZalreviaConnection
{
    /// <summary>
    /// The suite's database connection, made from RWSCC.txt as the service makes its own.
    /// </summary>
    public class DBConnection
    {
        public SqlConnection GetConnection()
        {
            return RWSchedulerService1.sMainFunc.DBconnect();
        }
    }
}
