/*
 * Moves rows of the TempUpload table between SQL Server and an in-memory DataSet, using the
 * current Windows account name to tag the rows. FillData reads back the twenty attribute columns
 * of the rows that account last updated, and UploadData writes the first table of a DataSet
 * through a stored procedure. Both get their connection from sMainFunc.DBconnect, log errors
 * through sMainFunc.UpdateDebugLog under the job id in RWschedVars1.WizImpJobId when the DebLog
 * setting is 1, and rethrow. UploadData also reads the column count from
 * RWschedVars1.WizImpNoCols, so that value must be set before it is called.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;

namespace RWSchedulerService1
{
    /// <summary>
    /// Holds no state of its own; each call opens and closes its own connection.
    /// </summary>
    public class cDataSet1
    {
        /// <summary>
        /// Loads this user's TempUpload rows into a new DataSet. Errors are logged and handed on.
        /// </summary>
        public DataSet FillData()
        {
            DataSet DataUploadSet = new DataSet();
            SqlDataAdapter DataAdapter = new SqlDataAdapter();

            string DataQuerySQL = "SELECT Attribute01 " +
                ",Attribute02 " +
                ",Attribute03 " +
                ",Attribute04 " +
                ",Attribute05 " +
                ",Attribute06 " +
                ",Attribute07 " +
                ",Attribute08 " +
                ",Attribute09 " +
                ", Attribute10 " +
                ",Attribute11 " +
                ",Attribute12 " +
                ",Attribute13 " +
                ",Attribute14 " +
                ",Attribute15 " +
                ",Attribute16 " +
                ",Attribute17 " +
                ",Attribute18 " +
                ",Attribute19 " +
                ",Attribute20 " +
                "FROM TempUpload  WHERE LastUpdatedBy = @LastUpdatedBy";

            // With OverwriteChanges, rows loaded by Fill take the database values as both their
            // current and original values.
            DataAdapter.FillLoadOption = LoadOption.OverwriteChanges;
            DataAdapter.UpdateBatchSize = 1000;

            // The using block disposes the connection even when the catch rethrows; the Close in
            // finally closes it first.
            using (SqlConnection DBconn = sMainFunc.DBconnect())
            {
                try
                {
                    DBconn.Open();
                    SqlCommand FillDataCmd = new SqlCommand(DataQuerySQL, DBconn);
                    FillDataCmd.CommandType = CommandType.Text;
                    // The account name is trimmed here, while UploadData stores it untrimmed, so
                    // stored names with trailing spaces would not match this filter.
                    FillDataCmd.Parameters.AddWithValue("@LastUpdatedBy", WindowsIdentity.GetCurrent().Name.Trim());
                    DataAdapter.SelectCommand = FillDataCmd;
                    // On any failure the exception is logged when DebLog is 1 and handed on, so
                    // that an empty or partly filled DataSet is never taken for "no rows".
                    DataAdapter.Fill(DataUploadSet);
                }
                catch (Exception e)
                {
                    string RWerrorStr = "Error in FillData(): \n" + e.Message;
                    // When DebLog is anything other than 1, nothing is logged, but the exception
                    // is still rethrown below.
                    if (Properties.Settings.Default.DebLog == 1)
                    {
                        sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, RWerrorStr);
                    }
                    throw;
                }
                finally
                {
                    DBconn.Close();
                }
            }
            return DataUploadSet;
        }

        /// <summary>
        /// Sends each row of the first table to spiwInsertTempUpload, tagged with the current
        /// Windows account, in one transaction. An error takes back the rows already sent, is
        /// logged and is handed on.
        /// </summary>
        public void UploadData(DataSet DataUploadSet)
        {

            using (SqlConnection DBconn = sMainFunc.DBconnect())
            {
                // Declared outside the try so the catch can see whether a transaction was ever
                // begun.
                SqlTransaction UploadTran = null;
                try
                {
                    DBconn.Open();
                    // Every ExecuteNonQuery below runs inside this transaction, so nothing is kept
                    // unless Commit is reached.
                    UploadTran = DBconn.BeginTransaction();

                    SqlCommand UpdateDataCmd = new SqlCommand();

                    UpdateDataCmd.Connection = DBconn;
                    // Attaching the transaction is required, because SqlClient refuses to run a
                    // command on a connection with a pending transaction unless the command
                    // carries it.
                    UpdateDataCmd.Transaction = UploadTran;
                    UpdateDataCmd.CommandType = CommandType.StoredProcedure;
                    UpdateDataCmd.CommandText = "spiwInsertTempUpload";

                    // Only the first table is read; a DataSet with no tables throws here, and that
                    // error goes through the same log-and-rollback path.
                    DataRowCollection DataUploadRows = DataUploadSet.Tables[0].Rows;

                    // The order of these Add calls matters, because the loop below fills
                    // parameters by position: parameter 0 takes column 0, parameter 1 takes column
                    // 1, and so on.
                    UpdateDataCmd.Parameters.Add("@Attribute01", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute02", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute03", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute04", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute05", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute06", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute07", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute08", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute09", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute10", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute11", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute12", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute13", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute14", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute15", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute16", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute17", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute18", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute19", SqlDbType.NVarChar);
                    UpdateDataCmd.Parameters.Add("@Attribute20", SqlDbType.NVarChar);
                    // Added last, at index 20, so it lies outside the positional fill as long as
                    // WizImpNoCols is 20 or less; it is set by name instead.
                    UpdateDataCmd.Parameters.Add("@LastUpdatedBy", SqlDbType.NVarChar);

                    DataRow DataUploadRow;
                    // Declared outside the row loop, so it must be reset after each row.
                    int rowVal = 0;

                    for (int i = 0; i < DataUploadRows.Count; i++)
                    {
                        DataUploadRow = DataUploadRows[i];
                        // With WizImpNoCols of 5, parameters 0 to 4 take columns 0 to 4 of this
                        // row, and @Attribute06 to @Attribute20 are left as they are.
                        for (; rowVal < RWschedVars1.WizImpNoCols; rowVal++)
                        {
                            UpdateDataCmd.Parameters[rowVal].Value = DataUploadRow[rowVal];
                        }
                        // Without this reset, rowVal would stay at WizImpNoCols after the first
                        // row, and the inner loop would not run for any later row.
                        rowVal = 0;
                        UpdateDataCmd.Parameters["@LastUpdatedBy"].Value = WindowsIdentity.GetCurrent().Name;

                        // Each row is its own stored procedure call. If row 3 of 10 fails, the
                        // rollback below takes back rows 1 and 2.
                        UpdateDataCmd.ExecuteNonQuery();

                    }
                    UploadTran.Commit();
                }
                catch (Exception e)
                {
                    string RWerrorStr = "Error in UploadData(): \n: " + e.Message;
                    if (Properties.Settings.Default.DebLog == 1)
                    {
                        sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, RWerrorStr);
                    }
                    // The transaction is null when Open or BeginTransaction itself failed, and
                    // then there is nothing to roll back.
                    if (UploadTran != null)
                        UploadTran.Rollback();
                    throw;
                }
                finally
                {
                    DBconn.Close();
                }
                
            }
        }
    }
}
