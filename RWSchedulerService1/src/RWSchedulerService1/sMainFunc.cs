/*
 * Runs one scheduled task per call. It asks the database to queue the tasks that are due, takes
 * the first task returned and runs it as an import or a reconciliation. It then marks the task and
 * writes a log entry. An import first loads its wizard configuration and column mappings into the
 * static RWschedVars1 fields, then calls CImpCommonFunctions1.sfSaveToDatabase. After that it runs
 * the import procedure, whose error rows are copied into SchedImpError. RWschedVars1.WizImpJobId
 * is shared state that keys the debug log and the import parameters, so it must be set before
 * either path runs. Every database step gets a new connection from DBconnect and disposes it at
 * the end of its using block.
 */
namespace RWSchedulerService1
{
    using System;
    using System.Linq;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Security.Principal;
    using System.Globalization;
    using System.ServiceProcess;
    using EvoUtilities;

   static class sMainFunc
    {
        public static bool RunSetNextOrJobs;

        /// <summary>
        /// Runs spschUpdateAndRunSchedTasks with no parameters. The connection is opened through
        /// the command and closed when the using block disposes it.
        /// </summary>
        public static void RWSetupAndRunScheduledTasks()
        {
            using (SqlConnection myConnection = DBconnect())
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.Connection.Open();
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.CommandText = "spschUpdateAndRunSchedTasks";
                myCommand.ExecuteNonQuery();
                
            }    //Dispose Connection and DataAdapter 
        }

        /// <summary>
        /// Select first task to run and then the code runs the Import procedure to Import the selected file.
        /// </summary>
        internal static void RWRunScheduledTasks()
        {
            //populates the ScheduledTasks table with Tasks scheduled to be Imported on the time of day.
            ScheduleTasks();

            // Only the first row is used, so each timer tick runs at most one task. Other due
            // tasks wait for later ticks.
            DataSet ds = SelectTaskToRun();
            // Tables[0] is read without a check, so the procedure must return a result set even
            // when no task is due.
            if (ds.Tables[0].Rows.Count > 0)
            {
                int TaskId = Convert.ToInt32(ds.Tables[0].Rows[0]["Id"]);
                int JobId = Convert.ToInt32(ds.Tables[0].Rows[0]["JobId"]);
                // This is set before dispatch, so debug log entries written during the task are
                // keyed to this job. ImportTransactions also sends this value as @ImpWizConfigId.
                RWschedVars1.WizImpJobId = JobId;
            
                // TaskType is trimmed and compared case-sensitively. A row whose type is neither
                // value runs nothing, but it is still marked and logged below.
                if(ds.Tables[0].Rows[0]["TaskType"].ToString().Trim() == "Import" )
                {
                   ImportFile(JobId);
                }
                else if(ds.Tables[0].Rows[0]["TaskType"].ToString().Trim() == "Reconciliation" )
                {
                    RunReconciliation(TaskId, JobId);
                }
                // These two calls are reached only when the dispatched step returns normally. If
                // it throws, they are skipped, the exception goes up to RunCommands, and the task
                // keeps its current status.
                UpdateTaskStatus(TaskId);
                UpdateLog(TaskId, "Run Schedule Task Completed");  
            }
        }

        /// <summary>
        /// populates the ScheduledTasks table with Tasks which are scheduled to be Imported
        /// </summary>
        public static void ScheduleTasks()
        {
            // Like the other helpers, this opens its own connection from DBconnect, and the using
            // block disposes it even when ExecuteNonQuery throws.
            using (SqlConnection myConnection = DBconnect())
            {
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.CommandText = "spschScheduleTasks";
                myCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Select the topmost record with the Time of Day restriction
        /// </summary>
        /// <returns>
        /// Dataset containing data of earliest file which could be imported
        /// </returns>
        public static DataSet SelectTaskToRun()
        {
            DataSet ds = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter();
            
            using (SqlConnection myConnection = DBconnect())
            {
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.CommandText = "spschSelectTaskToRun";
                da.SelectCommand = myCommand;
                da.Fill(ds);
                // Fill runs on the connection already opened above and leaves it open. Returning
                // from inside the using block still disposes it, and the filled DataSet stays
                // usable without a connection.
                return ds;
            }
        }

        /// <summary>
        /// Updates the IsBusy column in the ScheduledTasks record such that it is no longer available to Import
        /// </summary>
        /// <param name="TaskId"></param>
        public static void UpdateTaskStatus(int TaskId)
        {

            // There is no catch here or in UpdateLog, so a database failure in either reaches
            // RWRunScheduledTasks and then RunCommands.
            using (SqlConnection myConnection = DBconnect())
            {
               myConnection.Open();
               SqlCommand myCommand = new SqlCommand();
               myCommand.Connection = myConnection;
               myCommand.CommandType = CommandType.StoredProcedure;
               myCommand.CommandText = "spschUpdateTask";
               myCommand.Parameters.Add("@TaskId", SqlDbType.Int);
               myCommand.Parameters["@TaskId"].Value = TaskId;
               myCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Insert the Task id into Scheduler Log table with the Result if the scheduler log entries are ON
        /// </summary>
        /// <param name="TaskId"></param>
        /// <param name="sResult"></param>
        internal static void UpdateLog(int TaskId, string sResult)
        {

            using (SqlConnection myConnection = DBconnect())
            {
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.CommandText = "spschUpdateSchedulerLog";
                myCommand.Parameters.Add("@TaskId", SqlDbType.Int);
                myCommand.Parameters["@TaskId"].Value = TaskId;
                myCommand.Parameters.Add("@Result", SqlDbType.NVarChar);
                myCommand.Parameters["@Result"].Value = sResult;
                myCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Insert the Task id and message into Scheduler Log table if the DebugLog is ON
        /// </summary>
        /// <param name="TaskId"></param>
        /// <param name="sDebugMessage"></param>
        internal static void UpdateDebugLog(int TaskId, string sDebugMessage)
        {
            using (SqlConnection myConnection = DBconnect())
            {
                // All exceptions, including a failed Open, are swallowed, so a debug log write
                // never interrupts the caller; the entry is simply lost. This method does not
                // check the DebLog setting itself; DebugLog at the end of the class adds that
                // check.
                try
                {
                    myConnection.Open();
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = myConnection;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    myCommand.CommandText = "spschUpdateSchedulerDebugLog";
                    myCommand.Parameters.Add("@TaskId", SqlDbType.Int);
                    myCommand.Parameters["@TaskId"].Value = TaskId;
                    myCommand.Parameters.Add("@DebugMessage", SqlDbType.NVarChar);
                    myCommand.Parameters["@DebugMessage"].Value = sDebugMessage;
                    myCommand.ExecuteNonQuery();

                }
                catch { }
            }
        }

        /// <summary>
        /// Create connection
        /// </summary>
        /// <returns></returns>
        internal static SqlConnection DBconnect()
        {
            // Conn1.ReadConn loads the connection string once and caches it. Each call returns a
            // new, unopened connection that the caller must open and dispose.
            string connectionString = Conn1.ReadConn();
            SqlConnection myConnection = new SqlConnection();
            myConnection.ConnectionString = connectionString;
            return myConnection;
        }

        /// <summary>
        /// Load the Import Wizard Configuration and check them before Importing the file
        /// </summary>
        /// <param name="ImpConfigId"></param>
        private static void ImportFile(int ImpConfigId)
        {
            // Called with the task's JobId, the import configuration id. 1 means loaded, -1 means
            // missing or incomplete, and -10 means an exception.
            // The globals of an earlier import in this service run are cleared first.
            RWschedVars1.ResetAllWizImpVars();
            int res = 0;
            res = LoadConfig(ImpConfigId);

            // The load result is logged only when the DebLog setting is 1. The later steps log
            // through UpdateDebugLog directly, without this check.
            if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
            {   
                UpdateDebugLog(RWschedVars1.WizImpJobId, "Load Configuration Return Value: " + res.ToString() + "; ConfigId = " + ImpConfigId.ToString());
            }

            //only go forward if configuration load result = 1
            if (res == 1) 
            {
                //call the Import procedure with Configuration parameters
                CImpCommonFunctions1.sfSaveToDatabase();

                //import the transactions using spschImportTransactions
                System.Data.DataTable dtErrors;
                int countInserted;
                // When ImportTransactions fails, dtErrors is the empty table it creates first, so
                // the check below finds no rows and nothing is reported.
                ImportTransactions(out dtErrors, out countInserted);

                //report errors encountered 
                if (dtErrors.Rows.Count > 0)
                   ReportImportErrors(dtErrors);
                
            }
        }
        /// <summary>
        /// Insert import errors into SchedImpErrorTable
        /// </summary>
        /// <param name="dErr"></param>
        private static void ReportImportErrors(System.Data.DataTable dErr)
        {
            DataSet ds = new DataSet();
            // The error table is copied into its own DataSet. Copy keeps each row's Added state,
            // which Update below needs in order to send INSERTs.
            ds.Tables.Add(dErr.Copy());

            using (SqlConnection myConnection = DBconnect())
            {
                try
                {
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = myConnection;
                    myCommand.CommandType = CommandType.Text;
                    myCommand.CommandText = "Select * from SchedImpError";
                    DataSet NewDs = new DataSet();
                    SqlDataAdapter rda = new SqlDataAdapter();
                    rda.SelectCommand = myCommand;
                    // The builder attaches itself to rda and derives the insert command from the
                    // SELECT on SchedImpError. The error rows' column names must match that table
                    // for their values to bind.
                    new SqlCommandBuilder(rda);
                    // The connection is not opened here, so Fill and Update each open and close it
                    // themselves.
                    rda.Fill(NewDs);
                    NewDs.Clear();
                    rda.Update(NewDs);
                    // Each Added row in the copied error table becomes one INSERT into
                    // SchedImpError.
                    rda.Update(ds);

                }
                catch (Exception Ex)
                {
                    // A failure here is only written to the debug log for the current job, so the
                    // import itself still counts as finished.
                    UpdateDebugLog(RWschedVars1.WizImpJobId, "ReportImportErrors()  Error: " + Ex.Message);
                }
            }
        }

        /// <summary>
        /// Call the Import procedure to Import the transactions.
        /// </summary>
        /// <param name="dtErrors"></param>
        /// <param name="countInserted"></param>
        /// <returns></returns>
        private static bool ImportTransactions(out System.Data.DataTable dtErrors, out int countInserted)
        {
            bool b = false;
            dtErrors = new DataTable();
            DataSet ds = new DataSet();
            countInserted = 0;

            // determining local culture and date format pattern
            CultureInfo ci = CultureInfo.CurrentCulture;
            string shortDatePattern = string.Empty;
            // The pattern is sent only for a specific culture. For example, "en-US" gives
            // "M/d/yyyy", while the invariant culture, whose name is empty, or a neutral one such
            // as "en" leaves it empty.
            if (ci.Name.Contains("-"))
            {
                shortDatePattern = ci.DateTimeFormat.ShortDatePattern;
            }

            using (SqlConnection myConnection = DBconnect())
            {
                try
                {
                    myConnection.Open();
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = myConnection;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    myCommand.CommandText = "spschImportTransactions";

                    myCommand.Parameters.Add("@ImpWizConfigId", SqlDbType.BigInt);
                    // This is the task's JobId, set in RWRunScheduledTasks, which ImportFile also
                    // used to load the configuration.
                    myCommand.Parameters["@ImpWizConfigId"].Value = RWschedVars1.WizImpJobId;

                    // The timeout is 1000 seconds, far above the 30-second default, so that large
                    // files can finish importing.
                    myCommand.CommandTimeout = 1000;
                    myCommand.Parameters.Add("@BS_GL", SqlDbType.NVarChar);
                    // @BS_GL gets a value only when exactly one of BS or GL is set. If both or
                    // neither are set it has no value, and the procedure's default applies.
                    if (RWschedVars1.WizImpBsDataImport == false && RWschedVars1.WizImpGlDataImport == true)
                    {
                        myCommand.Parameters["@BS_GL"].Value = "GL";
                    }
                    else if (RWschedVars1.WizImpBsDataImport == true && RWschedVars1.WizImpGlDataImport == false)
                    {
                        myCommand.Parameters["@BS_GL"].Value = "BS";
                    }

                    myCommand.Parameters.Add("@MaxErrorRowCount", SqlDbType.Int);
                   myCommand.Parameters["@MaxErrorRowCount"].Value = 100;

                    myCommand.Parameters.Add("@ShortDatePattern", SqlDbType.NVarChar);
                    myCommand.Parameters["@ShortDatePattern"].Value = shortDatePattern;

                    myCommand.Parameters.Add("@WindowsUser", SqlDbType.NVarChar);
                    myCommand.Parameters["@WindowsUser"].Value = WindowsIdentity.GetCurrent().Name;
                    // An output parameter's value is filled in only after every result set has
                    // been read. Fill does this, which is why the value is read after Fill.
                    myCommand.Parameters.Add("@InsertedRowCounter", SqlDbType.Int).Direction = ParameterDirection.Output;

                    SqlDataAdapter da = new SqlDataAdapter(myCommand);

                    // Convert.ToString is used because @BS_GL may have no value. In that case it
                    // logs an empty string, where calling ToString on the value would throw.
                    UpdateDebugLog(RWschedVars1.WizImpJobId, "Parameters: @ImpWizConfigId=" + RWschedVars1.WizImpJobId.ToString()
                                                             + "; @BS_GL= " + Convert.ToString(myCommand.Parameters["@BS_GL"].Value)
                                                             +  ";  @ShortDatePattern= " + myCommand.Parameters["@ShortDatePattern"].Value.ToString());
                    // The handler only logs. Since it leaves e.Continue false, Fill still throws
                    // afterwards, and the catch below turns this into a false result.
                    da.FillError += new FillErrorEventHandler(da_FillError);
                    // The error rows stay added, so that ReportImportErrors inserts them.
                    da.AcceptChangesDuringFill = false;
                    da.Fill(ds);
                    // The last result set holds the error rows; if the procedure returns two sets,
                    // for example, this is Tables[1]. With no result set the index is -1 and the
                    // lookup throws into the catch.
                    dtErrors = ds.Tables[ds.Tables.Count - 1];
                    // If the procedure leaves the counter NULL, the cast throws and the method
                    // returns false, even though rows may already be inserted.
                    countInserted = (int)myCommand.Parameters["@InsertedRowCounter"].Value;

                    // A non-empty error table logs the error count instead of the inserted count.
                    // For example, 3 error rows log "Error Rows Count: 3" even if other rows went
                    // in.
                    if (ds.Tables[ds.Tables.Count - 1].Rows.Count > 0)
                    {
                        UpdateDebugLog(RWschedVars1.WizImpJobId, "Error Rows Count:  " + ds.Tables[ds.Tables.Count - 1].Rows.Count.ToString());
                    }
                    else
                    {
                        UpdateDebugLog(RWschedVars1.WizImpJobId, "Imported Rows Count:  " + countInserted.ToString());
                    }
                    
                    b = true;

                }
                catch (Exception ex)
                {
                    string Message = "ImportTransactions() Error: " + ex.Message;
                    UpdateDebugLog(RWschedVars1.WizImpJobId, Message);
                    // On any failure the out values keep what they had: dtErrors is either the
                    // empty table or the error table already taken from the result.
                    b = false;

                }
            }
            return b;
        }

        /// <summary>
        /// This runs for each row that Fill cannot convert into the DataTable.
        /// </summary>
        internal static void da_FillError(object sender, FillErrorEventArgs e)
        {
            UpdateDebugLog(RWschedVars1.WizImpJobId, "da_FillError:  " + e.Errors.Message);
        }

        /// <summary>
        /// Sets the various variables from the Import Wizard configurationTable
        /// </summary>
        /// <param name="ConfigId"></param>
        /// <returns></returns>
        internal static int LoadConfig(long ConfigId)
        {
            // The result is 1 when the configuration loads, -1 when no row comes back or its path
            // or extension is blank, and -10 on any exception.
            int result = -1;

            using (SqlConnection conn = DBconnect())
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("spiwLoadWizImpConfig", conn);
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@ConfigId", SqlDbType.BigInt);
                    cmd.Parameters["@ConfigId"].Value = ConfigId;
                    // The id is stored before the query because LoadCheckedColumnsInfo reads
                    // WizImpConfId, not a parameter.
                    RWschedVars1.WizImpConfId = ConfigId;
                    DataSet ds = new DataSet();
                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = cmd;
                    da.Fill(ds);

                    if (ds.Tables[0].Rows.Count > 0) //If cfg loaded
                    {
                        DataRow dr = ds.Tables[0].Rows[0];
                        RWschedVars1.WizImpFilePath1 = dr["WizImpFilePath1"].ToString();
                        // Both flags are set this early because LoadCheckedColumnsInfo, called
                        // below, uses WizImpBsDataImport to choose the mapping table. They are
                        // assigned the same values again later in this method.
                        RWschedVars1.WizImpBsDataImport = Convert.ToBoolean( dr["WizImpBsDataImport"]);
                        RWschedVars1.WizImpGlDataImport = Convert.ToBoolean( dr["WizImpGlDataImport"]);
                        RWschedVars1.WizImpFileExt = dr["WizImpFileExt"].ToString();
                        RWschedVars1.WizImpNoCols = Convert.ToInt32(dr["WizImpNoCols"]);
                        RWschedVars1.WizImpConfName = dr["ConfigName"].ToString().Trim();
                        

                        // An empty path or extension ends the load with -1 after only the fields
                        // above are set; the finally block still runs.
                        if (RWschedVars1.WizImpFilePath1 == "" || RWschedVars1.WizImpFileExt == "")
                        {//if the config is not having basic stuff then error
                            return -1;
                        }

                        //select all columns button status
                        if (dr["WizImpSelAllCols"] != DBNull.Value)
                        {
                            // Nullable flags such as this one fall back to false when the column
                            // is NULL.
                            RWschedVars1.WizImpSelAllCols = Convert.ToBoolean(dr["WizImpSelAllCols"]);
                        }
                        else
                        {
                            RWschedVars1.WizImpSelAllCols = false;
                        }

                        //comma = true or false
                        if (dr["WizImprComma"] != DBNull.Value)
                        {
                            RWschedVars1.WizImprComma = Convert.ToBoolean(dr["WizImprComma"]);
                        }
                        else
                        {
                            RWschedVars1.WizImprComma = false;
                        }

                        //Vertical bar = true or false
                        if (dr["WizImprVerBar"] != DBNull.Value)
                        {
                            RWschedVars1.WizImprVerBar = Convert.ToBoolean(dr["WizImprVerBar"]);
                        }
                        else
                        {
                            RWschedVars1.WizImprVerBar = false;
                        }

                        // These four are converted without a NULL check. A NULL in any of them
                        // throws, and the outer catch returns -10.
                        RWschedVars1.WizImprTab = Convert.ToBoolean(dr["WizImprTab"]);       //Tab = true or false
                        RWschedVars1.WizImprSemmi = Convert.ToBoolean(dr["WizImprSemmi"]);   //Semicolon = true or false
                        RWschedVars1.WizImprFixed = Convert.ToBoolean(dr["WizImprFixed"]);   //Fixed Width = true or false
                        RWschedVars1.WizImprOther = Convert.ToBoolean(dr["WizImprOther"]);   //Other = true or false

                        //set wizImpOtherChar value
                        if (dr["WizImpOtherChar"] != DBNull.Value)
                        {
                            RWschedVars1.WizImpOtherChar = dr["WizImpOtherChar"].ToString();
                        }
                        else
                        {
                            // A NULL separator character is stored as null, not as an empty
                            // string.
                            RWschedVars1.WizImpOtherChar = null;
                        }

                        //set wizImpEditCellCol value
                        if (dr["WizImpEditCellCol"] != DBNull.Value)
                        {
                            RWschedVars1.WizImpEditCellCol = Convert.ToInt32(dr["WizImpEditCellCol"]);
                        }
                        else
                        {
                            RWschedVars1.WizImpEditCellCol = 0;
                        }

                        RWschedVars1.WizImpGlDataImport = Convert.ToBoolean(dr["WizImpGlDataImport"]);

                        //Call the procedure to load WizImpColTitles etc from queried table
                        try
                        {
                            // This step must come after both data-type flags are set, because it
                            // picks the mapping table from them.
                            LoadCheckedColumnsInfo();
                        }
                        catch (Exception ex)
                        {
                            result = -10;
                            // The outer catch below catches this ArgumentException, sets -10 again
                            // and logs its message with the "Invalid Mapping Value" prefix.
                            throw new ArgumentException("Invalid Mapping Value \n" + ex.Message);
                        }

                       
                        // DBNull.ToString returns an empty string, so both a NULL and a blank
                        // worksheet name become null.
                        if (dr["WizImpWorksheetName"].ToString() != "")
                        {
                            RWschedVars1.WizImpWorksheetName = dr["WizImpWorksheetName"].ToString();
                        }
                        else
                        {
                            RWschedVars1.WizImpWorksheetName = null;
                        }


                        if (dr["WizImpFirstLineColNames"] != DBNull.Value)
                        {
                            RWschedVars1.WizImpFirstLineColNames = Convert.ToBoolean(dr["WizImpFirstLineColNames"]);
                        }
                        else
                        {
                            RWschedVars1.WizImpFirstLineColNames = false;
                        }


                        if (dr["WizImpdelChar"].ToString() != "")
                        {
                            RWschedVars1.WizImpdelChar = dr["WizImpdelChar"].ToString();
                        }
                        else
                        {
                            RWschedVars1.WizImpdelChar = null;
                        }



                        RWschedVars1.WizImpBsDataImport = Convert.ToBoolean(dr["WizImpBsDataImport"]);
                        // The direct cast needs a non-NULL int column; anything else throws and
                        // gives -10.
                        RWschedVars1.WizImpSqlDateFormatNo = (int)dr["WizImpSqlDateFormatNo"];
                        result = 1;

                    }
                    else //Not cfg loaded
                    {
                        result = -1;
                    }
                }
                catch (Exception ex)
                {
                    // The message goes to the debug log for the job, which RWRunScheduledTasks set
                    // before ImportFile called this method.
                    result = -10;
                    string Message = "Error Loading Configuration:  " + ex.Message;
                    UpdateDebugLog(RWschedVars1.WizImpJobId, Message);
                }
                finally
                {
                    conn.Close();
                }
                // The using block disposes the connection after the value is returned. A caller
                // sees -10 rather than an exception for load failures.
                return result;
            }
        }


        /// <summary>
        /// make DataTable for the selected columns and set columns to import and their details.
        /// </summary>
        internal static void LoadCheckedColumnsInfo()
        {
            DataTable dt = new DataTable();
            DataSet ds = new DataSet();

            using (SqlConnection conn = DBconnect())
            {
                try
                {
                   
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "spiwGetMappings";
                    cmd.Parameters.Add("@ConfigId", SqlDbType.BigInt);
                    cmd.Parameters.Add("@TableName", SqlDbType.NVarChar);
                    cmd.Parameters["@ConfigId"].Value = RWschedVars1.WizImpConfId;

                    // If the BS flag is true, the bank mappings are used even when the GL flag is
                    // also true. Otherwise the GL mappings are used.
                    if (RWschedVars1.WizImpBsDataImport == true)
                    {
                        cmd.Parameters["@TableName"].Value = "BankTransaction";
                    }
                    else
                    {
                        cmd.Parameters["@TableName"].Value = "GLTransaction";
                    }
                   
               
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(ds);
                    dt = ds.Tables[0];
                    // Reading Rows[0] throws when no mappings come back. The catch logs it and hands
                    // it on, so that LoadConfig fails the configuration.
                    UpdateDebugLog(RWschedVars1.WizImpJobId, "LoadCheckedColumnsInfo()=>  dt.Rows[0] columns 0-3: " + dt.Rows[0][0].ToString() + ", " + dt.Rows[0][1].ToString() + ", " + dt.Rows[0][2].ToString());
                 
                }
                catch (Exception ex)
                {
                    string Message = "Error in LoadCheckedColumnsInfo():" + ex.ToString();
                    UpdateDebugLog(RWschedVars1.WizImpJobId, Message);
                    // Rethrowing stops the method before the loop below, so no column fields are
                    // set from a failed query.
                    throw;
                }
                finally
                {
                    conn.Close();
                }
            }


            int iCol, iChar;

            foreach (DataRow row in dt.Rows)
            {
                // ColOrdinalNo is used directly as the array index, so it must fall within the
                // bounds of the RWschedVars1 column arrays. For example, a row with 3 sets
                // WizImpChkCol[3] to true and WizImpColTitles[3] to its title.
                iCol = (int)row["ColOrdinalNo"];
                RWschedVars1.WizImpChkCol[iCol] = true;
                RWschedVars1.WizImpColTitles[iCol] = row["ImpFileColTitles"].ToString();

                //user column title
                if (row["ImpFileColUserTitles"].ToString() == string.Empty)
                {
                    // A blank user title is stored as null, so null marks a column without its own
                    // title.
                    RWschedVars1.WizImpNewColTitles[iCol] = null;
                }
                else
                {
                    RWschedVars1.WizImpNewColTitles[iCol] = row["ImpFileColUserTitles"].ToString();
                }

                //fixed width column save & restore
                if (RWschedVars1.WizImprFixed)
                {
                    // The fixed-width positions are appended in the order the rows come back, one
                    // per mapped column, and only when fixed width is on.
                    iChar = (int)row["PLine"];
                    RWschedVars1.WizImpCharIndx.Add(iChar);
                }

                // An empty ColType, like an empty ImpToMapped or a NULL DB_CR below, leaves that
                // array entry unchanged rather than clearing it.
                if (row["ColType"].ToString() != string.Empty)
                {
                    RWschedVars1.WizImpColType[iCol] = row["ColType"].ToString();
                }

                if (row["ImpToMapped"].ToString() != string.Empty)
                {
                    RWschedVars1.WizImpToMapped[iCol] = row["ImpToMapped"].ToString();
                }
               
                if (row["DB_CR"] != DBNull.Value)
                {
                    RWschedVars1.WizImpDBCR[iCol] = row["DB_CR"].ToString();
                }
            }

           
            

        }

        /// <summary>
        /// Calls the steps required for an Automatch
        /// </summary>
        /// <param name="TaskId"></param>
        /// <param name="ConfigId"></param>
        internal static void RunReconciliation(int TaskId, int ConfigId)
        {

            try
            {
               // The account the service runs under is passed to the scheduler as the user of the
               // reconciliation.
               string username = WindowsIdentity.GetCurrent().Name;

               // ConfigId is the task's JobId, passed in by RWRunScheduledTasks.
               RecConfigurationScheduler recScheduler = new RecConfigurationScheduler(ConfigId, username);

               recScheduler.UpdateMatchTablesFromWizardTables(false);
               
               //perform automatch steps
               SqlCommand myCommand = new SqlCommand();
               myCommand.CommandTimeout = 1000;
               myCommand.CommandType = CommandType.Text;
               // The query reads the task's own period rules: a relative start and end, a count
               // for each, which date picks the accounting period, and the reconciliation set.
               string sqlQuery = @"SELECT RelativeRecPeriodEndNo, RelativeRecPeriodStartNo, RelativeRecPeriodStart, RelativeRecPeriodEnd, AccountingPeriodContains, ReconSetId  
                           FROM ScheduledTasks WHERE Id = @TaskId;";

               myCommand.CommandText = sqlQuery;
               myCommand.Parameters.Add("@TaskId", SqlDbType.Int).Value = TaskId;
               
               int RelativeRecPeriodEndNo = 0;
               int RelativeRecPeriodStartNo = 0;
               int ReconSetId = 0;
               string RelativeRecPeriodStart = string.Empty;
               string RelativeRecPeriodEnd = string.Empty;
               string AccountingPeriodContains = string.Empty;
               
               using (SqlConnection myConnection = DBconnect())
               {
                   myCommand.Connection = myConnection;
                   myConnection.Open();
                   // If no row matches, the values above keep their defaults of 0 and empty
                   // strings, and those defaults are passed to the date calculation.
                   SqlDataReader rdr = myCommand.ExecuteReader();
                   if (rdr.HasRows)
                   {
                       while (rdr.Read())
                       {
                           // These casts need non-NULL int columns; a NULL throws into the outer
                           // catch and no match is run.
                           RelativeRecPeriodEndNo = (int)rdr["RelativeRecPeriodEndNo"];
                           RelativeRecPeriodStartNo = (int)rdr["RelativeRecPeriodStartNo"];
                           RelativeRecPeriodStart = rdr["RelativeRecPeriodStart"].ToString();
                           RelativeRecPeriodEnd = rdr["RelativeRecPeriodEnd"].ToString(); 
                           AccountingPeriodContains = rdr["AccountingPeriodContains"].ToString();

                           // A NULL reconciliation set becomes -1. In both branches the loop stops
                           // after the first row.
                           if (rdr["ReconSetId"] == DBNull.Value)
                           {
                                  ReconSetId = -1;
                                  break;
                           }
                           
                           ReconSetId = Convert.ToInt32(rdr["ReconSetId"].ToString());
                           break;
                       }
                   }
                   rdr.Close();
               }

               // The end date is worked out first, because the start date calculation takes it as
               // an input.
               DateTime dtEndDate = recScheduler.GetCalculatedEndDate(RelativeRecPeriodEnd, RelativeRecPeriodEndNo);
               DateTime dtStartDate = recScheduler.GetCalculatedStartDate(RelativeRecPeriodStart, RelativeRecPeriodStartNo, dtEndDate);

               int AccountingPeriodId;
               // Only the exact value "Start" selects the start date. Any other value, including
               // an empty one, selects the end date.
               if (AccountingPeriodContains == "Start")
               {
                    AccountingPeriodId = GetAccountingPeriodId(dtStartDate);
               }
               else
               {
                   AccountingPeriodId = GetAccountingPeriodId(dtEndDate);
               }

               recScheduler.RunAutoMatch(ReconSetId, AccountingPeriodId, dtStartDate, dtEndDate);
           }
           catch (Exception ex)
           {
               // This error is logged under the TaskId, while other debug entries use the job id
               // in WizImpJobId.
               UpdateDebugLog(TaskId, "RunReconciliation  Error: " + ex.Message);

           }
        
        }

        /// <summary>
        /// Gets the accouting period Id from the Accounting Period Table
        /// </summary>
        /// <param name="dtStartDate">Start or end date of the Recon Period</param>
        /// <returns></returns>
        private static int GetAccountingPeriodId(DateTime dtStartDate)
        {
            int id = 0;

            using (SqlConnection myConnection = DBconnect())
            {
                try
                {
                    myConnection.Open();
                    SqlCommand pCommand = new SqlCommand();
                    pCommand.Connection = myConnection;
                    pCommand.CommandType = CommandType.StoredProcedure;
                    pCommand.CommandText = "spGetAccountingPeriod";
                    pCommand.CommandTimeout = 30;
                    pCommand.Parameters.Add("@Date", SqlDbType.DateTime).Direction = ParameterDirection.Input;
                    pCommand.Parameters["@Date"].Value = dtStartDate;
                    // ExecuteScalar returns the first column of the first row. With no row it
                    // returns null and the cast throws; the catch logs to the event log, and 0 is
                    // returned and passed on to RunAutoMatch.
                    id = (int)pCommand.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("RWSource", "Error in sMainFunc.GetAccountingPeriodId(): " + ex.ToString());
                }
            }
            return id;
        }

        /// <summary>
        /// Writes the message only when the DebLog setting is 1, keyed to the current job in
        /// WizImpJobId.
        /// </summary>
        internal static void DebugLog(string sMessage)
        {
            if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
            {
                UpdateDebugLog(RWschedVars1.WizImpJobId, sMessage);
            }
        }
    }
}
