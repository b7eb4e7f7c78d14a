/*
 * Writes one entry through the stored procedure spInsertAppLog, always with type "Error" and the
 * current Windows account name as creator. Inputs are cut to fit before the database is reached,
 * and exceptions raised while opening or executing are caught and discarded, so the caller gets no
 * result or error from the insert.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
namespace SolteDor
{
    public class LogToDB
    {
        public static void LogToDatabase(string source, string logText)
        {
            string _userName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

            // Both source and logText must not be null, because Length is read before the try
            // block; a 60-character source keeps only its first 50 characters.
            if (source.Length > 50) { source = source.Substring(0, 50); }
            if (logText.Length > 4000) { logText = logText.Substring(0, 4000); }
            if (_userName.Length > 50) { _userName = _userName.Substring(0, 50); }
            // The using block disposes the connection after the finally block has already closed
            // it.
            using (SqlConnection oConn = new ZalreviaConnection.DBConnection().GetConnection())
            {
                SqlCommand oCmd = new SqlCommand();
                try
                {
                    oConn.Open();
                    oCmd.Connection = oConn;
                    oCmd.CommandType = CommandType.StoredProcedure;
                    oCmd.CommandText = "spInsertAppLog";
                    oCmd.CommandTimeout = 300;
                    // The parameters are declared without a size, and their values are set below.
                    oCmd.Parameters.Add("@LogSource", SqlDbType.NVarChar).Direction = ParameterDirection.Input;
                    oCmd.Parameters.Add("@LogType", SqlDbType.NVarChar).Direction = ParameterDirection.Input;
                    oCmd.Parameters.Add("@LogText", SqlDbType.NVarChar).Direction = ParameterDirection.Input;
                    oCmd.Parameters.Add("@CreatedBy", SqlDbType.NVarChar).Direction = ParameterDirection.Input;

                    oCmd.Parameters["@LogSource"].Value = source;
                    oCmd.Parameters["@LogType"].Value = "Error";
                    oCmd.Parameters["@LogText"].Value = logText;
                    oCmd.Parameters["@CreatedBy"].Value = _userName;

                    oCmd.ExecuteNonQuery();

                }
                catch
                {
                }
                finally
                {
                    // The connection is closed only if Open succeeded.
                    if (oConn.State == ConnectionState.Open)
                        oConn.Close();
                    if (oCmd != null)
                        oCmd.Dispose();
                }
            }
        }
    }
}
