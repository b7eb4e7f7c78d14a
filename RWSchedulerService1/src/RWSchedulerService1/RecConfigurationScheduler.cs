/*
 * Builds and runs auto-match SQL scripts for one configuration and user, both fixed at
 * construction. RunAutoMatch reads rank, sub-rank and match-type rows for the configuration and
 * decrypts the template resource for each match type. ReplaceTemplateParams then fills the
 * template's <<tag>> placeholders with field names and SQL fragments built by
 * Create_TagReplacement and GetFilterNonJoin. RunScript executes the result with the recon set,
 * period and date range bound as parameters. Each database step opens its own connection, and the
 * two date helpers compute a match window counted back from today.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using EvoUtilities;

namespace RWSchedulerService1
{
    /// <summary>
    /// ReplaceTemplateParams takes its config id as an argument, but RunScript always binds
    /// m_ConfigId, so callers that use both should pass the same id.
    /// </summary>
    class RecConfigurationScheduler
    {
        private int m_ConfigId;
        private String m_CurrentUser;


        #region Functions

        public RecConfigurationScheduler(int pConfigId, String pCurrentUser)
        {
            m_ConfigId = pConfigId;
            m_CurrentUser = pCurrentUser;
        }



        #endregion




        #region  Public Methods

        /// <summary>
        /// Update the match tables from the wizard uploaded tables
        /// </summary>
        public void UpdateMatchTablesFromWizardTables(Boolean IsTest)
        {
            // Runs spInsertAutoMatchTables once for this instance's config id and user, with a
            // 1000-second timeout, and returns no result.
            using (SqlConnection cnn = sMainFunc.DBconnect())
            {
                var cmd = new SqlCommand();

                cmd.Connection = cnn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "spInsertAutoMatchTables";
                cmd.CommandTimeout = 1000;
                // Addd parameters
                cmd.Parameters.Add("@ConfigId", SqlDbType.NVarChar).Direction = ParameterDirection.Input;
                cmd.Parameters.Add("@WindowsUser", SqlDbType.NVarChar).Direction = ParameterDirection.Input;

                cmd.Parameters["@ConfigId"].Value = m_ConfigId;
                cmd.Parameters["@WindowsUser"].Value = m_CurrentUser;

                cnn.Open();
                cmd.ExecuteNonQuery();


            }
        }
        #endregion

        /// <summary>
        /// Gets the available script templates.  Loop through the available templates and replace in the 
        /// appropriate parameters (Transaction Filters, Reconciliation Period, etc.).
        /// </summary>
        /// <param name="ReconSetId">Recon Set Id to run Auto Match on.</param>
        internal void RunAutoMatch(int ReconSetId, int AccountingPeriodId, DateTime dtStartDate, DateTime dtEndDate)
        {
            // The command and its parameters are built before the connection exists and attached
            // inside the using block; spGetScriptParams is always sent IsTest false here.
            SqlCommand cmd = new SqlCommand();
            cmd.CommandTimeout = 1000;

            cmd.Parameters.Add("@ConfigId", SqlDbType.Int).Direction = ParameterDirection.Input;
            cmd.Parameters.Add("@IsTest", SqlDbType.Bit).Direction = ParameterDirection.Input;

            cmd.Parameters["@ConfigId"].Value = m_ConfigId;
            cmd.Parameters["@IsTest"].Value = false;

            using (SqlConnection cnn = sMainFunc.DBconnect())
            {
                cmd.Connection = cnn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "dbo.spGetScriptParams";
                cnn.Open();
                // While this reader is open, cnn stays busy, and each call made inside the loop
                // works on a connection of its own.
                var rdr = cmd.ExecuteReader();
                
                if (rdr.HasRows)
                {
                    // Decrypted templates are cached for one call, so each of the four resources
                    // is decrypted at most once however many rows share a match type; an empty
                    // string means not loaded yet.
                    string sOTOTemplateText = string.Empty;
                    string sOTMTemplateText = string.Empty;
                    string sMTOTemplateText = string.Empty;
                    string sMTMTemplateText = string.Empty;

                    // Rows are handled in the order the procedure returns them, and each script is
                    // fully built and executed before the next row is read, so an exception in one
                    // script stops the rest.
                    while (rdr.Read())
                    {
                        //Assign the category iRank from the database.
                        int iRank = (int)rdr["Rank"];
                        int iSubRank = (int)rdr["SubRank"];

                        string sMatchType = rdr["MatchType"].ToString();
                        string sTemplateText = string.Empty;

                        // The match-type text is compared case-sensitively and must be exactly one
                        // of these four values.
                        switch (sMatchType)
                        {
                            case "OneToOne":
                                if (sOTOTemplateText == string.Empty)
                                    sOTOTemplateText = DecryptTemplate(Properties.Resources.et121);
                                sTemplateText = sOTOTemplateText;
                                break;
                            case "OneToMany":
                                if (sOTMTemplateText == string.Empty)
                                    sOTMTemplateText = DecryptTemplate(Properties.Resources.et129);
                                sTemplateText = sOTMTemplateText;
                                break;
                            case "ManyToOne":
                                if (sMTOTemplateText == string.Empty)
                                    sMTOTemplateText = DecryptTemplate(Properties.Resources.et921);
                                sTemplateText = sMTOTemplateText;
                                break;
                            case "ManyToMany":
                                if (sMTMTemplateText == string.Empty)
                                    sMTMTemplateText = DecryptTemplate(Properties.Resources.et929);
                                sTemplateText = sMTMTemplateText;
                                break;
                            // An unknown match type returns from the whole method, so no row after
                            // it is run.
                            default:
                                //Incorrect Match type, do nothing.
                                return;
                        }

                        //Replace parameters
                        string strScript = ReplaceTemplateParams(false, sTemplateText, ReconSetId, m_ConfigId, iRank, iSubRank);

                        //Initialize match count variables.
                        Int64 iBankTranCount = 0;
                        Int64 iGLTranCount = 0;

                        //Run the completed script.
                        RunScript(strScript, ReconSetId, AccountingPeriodId, dtStartDate, dtEndDate, iRank, iSubRank, out iBankTranCount, out iGLTranCount);
                    }
                }
                rdr.Close();
            }
        }


        /// <summary>
        /// Delegates to Crypto.Decrypt; the returned text is treated as an SQL template containing
        /// &lt;&lt;tag&gt;&gt; placeholders.
        /// </summary>
        private string DecryptTemplate(string EncrText)
        {
            var clsCrypto = new Crypto();

            return clsCrypto.Decrypt(EncrText);
        }  //end of DecryptTemplate function
        
        #region Private Functions

        #region Parameter Replacement

        /// <summary>
        /// Perform the actual tag replacement to finalize the auto match script to be run against a specific recon set.
        /// </summary>
        /// <param name="templateText">The template text to perform the replacement on.</param>
        /// <param name="iReconSetId">The ReconSetId the script will be finalized against.</param>
        /// <param name="iRank">Rank that will be added to the Ranks table</param>
        /// <param name="iSubRank">Sub-Rank that will be added to the Ranks table</param>
        /// <returns>The finalized script.</returns>

        public string ReplaceTemplateParams(Boolean IsTest, string templateText, int iReconSetId, int iConfigId, int iRank, int iSubRank)
        {
            // These stay empty if spGetDateAmtFieldsReplacement returns no row, and the matching
            // tags are then replaced by nothing.
            var sBankDateFieldName = string.Empty;
            var sGLDateFieldName = string.Empty;
            var sBankDateNumFieldName = string.Empty;
            var sGLDateNumFieldName = string.Empty;
            var bankAmountFieldName = string.Empty;
            var glAmountFieldName = string.Empty;


            var cmd = new SqlCommand();
            cmd.CommandTimeout = 1000;

            // The flag goes to the procedure as an Int of 0 or 1, not as a bit.
            int iIsTest = 0;
            if (IsTest)
                iIsTest = 1;
            else
                iIsTest = 0;

            using (var cnn = sMainFunc.DBconnect())
            {
                cmd.Connection = cnn;
                cmd.CommandType = CommandType.Text;

                // This is text EXEC with positional arguments, so the order of these names must
                // match the procedure's parameter order.
                cmd.CommandText = "EXEC spGetDateAmtFieldsReplacement @ConfigId, @Rank, @SubRank, @IsTest";
                cmd.Parameters.Add("@ConfigId", SqlDbType.Int).Value = iConfigId;
                cmd.Parameters.Add("@Rank", SqlDbType.Int).Value = iRank;
                cmd.Parameters.Add("@SubRank", SqlDbType.Int).Value = iSubRank;
                cmd.Parameters.Add("@IsTest", SqlDbType.Int).Value = iIsTest;

                cmd.CommandTimeout = 1000;
                cnn.Open();
                var rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    // If several rows come back, each row overwrites the previous values, so the
                    // last row wins.
                    while (rdr.Read())
                    {
                        sBankDateFieldName = rdr["BankDateFieldName"].ToString();
                        sBankDateNumFieldName = rdr["BankDateNumFieldName"].ToString();

                        sGLDateFieldName = rdr["GLDateFieldName"].ToString();
                        sGLDateNumFieldName = rdr["GLDateNumFieldName"].ToString();

                        bankAmountFieldName = rdr["BankAmountFieldName"].ToString();
                        glAmountFieldName = rdr["GLAmountFieldName"].ToString();

                    }
                }

                rdr.Close();

            }

            // Quotes are swapped before any tag is filled, so only the template's own double
            // quotes turn into single quotes; double quotes inside values substituted later are
            // kept.
            var templateString = new StringBuilder(templateText);
            //Replace all " with ' so that it can be submitted into the DB.
            templateString.Replace('"', '\'');
            //Replace the default inputs in the template for the particular iRank and iSubRank
            templateString.Replace("<<ConfigId_Rank_SubRank>>", iConfigId.ToString() + "_" + iRank.ToString() + "_" + iSubRank.ToString());
            // The combined tag replaced just above does not contain <<ConfigId>> as a substring,
            // so the two do not collide; config 5, rank 2 and sub-rank 1 give 5_2_1.
            templateString.Replace("<<ConfigId>>", iConfigId.ToString());
            templateString.Replace("<<Rank>>", iRank.ToString());
            templateString.Replace("<<SubRank>>", iSubRank.ToString());



            templateString.Replace("<<bankDateFieldName>>", sBankDateFieldName);
            templateString.Replace("<<bankDateNumFieldName>>", sBankDateNumFieldName);

            templateString.Replace("<<glDateFieldName>>", sGLDateFieldName);
            templateString.Replace("<<glDateNumFieldName>>", sGLDateNumFieldName);

            templateString.Replace("<<bankAmountFieldName>>", bankAmountFieldName);
            templateString.Replace("<<glAmountFieldName>>", glAmountFieldName);

            // Every fragment must start empty, because Create_TagReplacement appends to these
            // through ref rather than assigning them.
            string sBankFilterJoinCommaDelList = string.Empty
                , sGLFilterJoinCommaDelList = string.Empty
                , sBankFilterJoinCommaDelListWithb = string.Empty
                , sGLFilterJoinCommaDelListWithg = string.Empty

                , sBankFilterJoinFieldNameCommaDelList = string.Empty
                , sGLFilterJoinFieldNameCommaDelList = string.Empty

                , sTempBankTablePart = string.Empty
                , sTempGLTablePart = string.Empty

                , sBankFilterJoinAssign = string.Empty
                , sGLFilterJoinAssign = string.Empty
                , sBankJoinFieldNameAssign = string.Empty
                , sGLJoinFieldNameAssign = string.Empty

                , sBankFilterNonJoin = string.Empty
                , sGLFilterNonJoin = string.Empty

                // Replacement for Match ON join condition
                , sgbFilterJoinAssign = string.Empty
                , sbgFilterJoinAssign = string.Empty 

                // Replacement for MANY joins(with temp tables)
                , sBankFilterJoinAssignWithtb = string.Empty
                , sGLFilterJoinAssignWithtg = string.Empty

                // Replacement MANY to ONE
                , sGLFilterJoinAssignWithtgMO = string.Empty
                , sBankFilterJoinAssignWithtbMO = string.Empty

                , sBankReconSetFilterJoin = string.Empty
                , sGLReconSetFilterJoin = string.Empty;


            // Each Replace below substitutes every occurrence of its tag, and a tag whose fragment
            // stayed empty is simply removed from the script.
            Create_TagReplacement
                (
                    IsTest
                    ,iReconSetId,
                    iConfigId,
                      iRank,
                      iSubRank,
                      ref sBankFilterJoinCommaDelList,
                      ref sGLFilterJoinCommaDelList,
                      ref sBankFilterJoinCommaDelListWithb,
                      ref sGLFilterJoinCommaDelListWithg,
                      ref sBankFilterJoinFieldNameCommaDelList,
                      ref sGLFilterJoinFieldNameCommaDelList,
                      ref sTempBankTablePart,
                      ref sTempGLTablePart,
                      ref sBankFilterJoinAssign,
                      ref sGLFilterJoinAssign,
                      ref sBankJoinFieldNameAssign,
                      ref sGLJoinFieldNameAssign,
                      ref sBankFilterNonJoin,
                      ref sGLFilterNonJoin,
                      ref sgbFilterJoinAssign,
                      ref sbgFilterJoinAssign,
                      ref sBankFilterJoinAssignWithtb,
                      ref sGLFilterJoinAssignWithtg,
                      ref sGLFilterJoinAssignWithtgMO,
                      ref sBankFilterJoinAssignWithtbMO,
                      ref sBankReconSetFilterJoin,
                      ref sGLReconSetFilterJoin
                );


            // Bank
            templateString.Replace("<<bankFilterJoinCommaDelList>>", sBankFilterJoinCommaDelList);
            templateString.Replace("<<glFilterJoinCommaDelList>>", sGLFilterJoinCommaDelList);
            // These two tags include a trailing dot inside the brackets, so the template must
            // spell them the same way or they stay unreplaced.
            templateString.Replace("<<bankFilterJoinCommaDelListWithb.>>", sBankFilterJoinCommaDelListWithb);
            templateString.Replace("<<glFilterJoinCommaDelListWithg.>>", sGLFilterJoinCommaDelListWithg);
            templateString.Replace("<<bankFilterJoinFieldNameCommaDelList>>", sBankFilterJoinFieldNameCommaDelList);
            templateString.Replace("<<glFilterJoinFieldNameCommaDelList>>", sGLFilterJoinFieldNameCommaDelList);
            // Temp table
            templateString.Replace("<<tempBankTablePart>>", sTempBankTablePart);
            templateString.Replace("<<tempGLTablePart>>", sTempGLTablePart);

            templateString.Replace("<<bankFilterJoinAssign>>", sBankFilterJoinAssign);
            templateString.Replace("<<glFilterJoinAssign>>", sGLFilterJoinAssign);
            templateString.Replace("<<bankJoinFieldNameAssign>>", sBankJoinFieldNameAssign);
            templateString.Replace("<<glJoinFieldNameAssign>>", sGLJoinFieldNameAssign);
            templateString.Replace("<<bankFilterNonJoin>>", sBankFilterNonJoin);
            templateString.Replace("<<glFilterNonJoin>>", sGLFilterNonJoin);
            
            templateString.Replace("<<gbFilterJoinAssign>>", sgbFilterJoinAssign);
            templateString.Replace("<<bgFilterJoinAssign>>", sbgFilterJoinAssign);
            
            // Many--Many joins
            templateString.Replace("<<bankFilterJoinAssignWithtb>>", sBankFilterJoinAssignWithtb);
            templateString.Replace("<<glFilterJoinAssignWithtg>>", sGLFilterJoinAssignWithtg);
            
            // Many--one joins
            templateString.Replace("<<glFilterJoinAssignWithtgMO>>", sGLFilterJoinAssignWithtgMO);
            templateString.Replace("<<bankFilterJoinAssignWithtbMO>>", sBankFilterJoinAssignWithtbMO);

            templateString.Replace("<<bankReconSetFilterJoin>>", sBankReconSetFilterJoin);
            templateString.Replace("<<glReconSetFilterJoin>>", sGLReconSetFilterJoin);

            // Any <<...>> tag not listed above is left unchanged in the returned script.
            string strAutoMatchScript = templateString.ToString();

            return strAutoMatchScript;
        }

        /// <summary>
        /// Reads the filter and join rows for the config and rank and builds one text fragment per
        /// template tag, one line per row, each line starting with a comma or AND so it can follow
        /// a column list or condition already in the template.
        /// </summary>
        private void Create_TagReplacement
            (
                Boolean IsTest,
                int iReconSetId,
                int iConfigId,
                int iRank,
                int iSubRank,
                ref string sBankFilterJoinCommaDelList,
                ref string sGLFilterJoinCommaDelList,
                ref string sBankFilterJoinCommaDelListWithb,
                ref string sGLFilterJoinCommaDelListWithg,
                ref string sBankFilterJoinFieldNameCommaDelList,
                ref string sGLFilterJoinFieldNameCommaDelList,
                ref string sTempBankTablePart,
                ref string sTempGLTablePart,
                ref string sBankFilterJoinAssign,
                ref string sGLFilterJoinAssign,
                ref string sBankJoinFieldNameAssign,
                ref string sGLJoinFieldNameAssign,
                ref string sBankFilterNonJoin,
                ref string sGLFilterNonJoin,
                ref string sgbFilterJoinAssign,
                ref string sbgFilterJoinAssign,
                ref string sBankFilterJoinAssignWithtb,
                ref string sGLFilterJoinAssignWithtg,
                ref string sGLFilterJoinAssignWithtgMO,
                ref string sBankFilterJoinAssignWithtbMO,
                ref string sBankReconSetFilterJoin,
                ref string sGLReconSetFilterJoin
            )
        {
            var cmd = new SqlCommand();
            cmd.CommandTimeout = 1000;

            using (var cnn = sMainFunc.DBconnect())
            {
                cmd.Connection = cnn;
                cmd.CommandType = CommandType.Text;

                // Retrive filter and join fields 
                if (IsTest)
                {
                    // IsTest chooses the procedure name here, whereas GetFilterNonJoin passes the
                    // flag as a parameter.
                    cmd.CommandText = "exec dbo.spGetFilterJoinTest @ConfigId, @Rank";
                }
                else
                {
                    cmd.CommandText = "exec dbo.spGetFilterJoin @ConfigId, @Rank";
                }
                cmd.Parameters.Add("@ConfigId", SqlDbType.Int).Value = iConfigId;
                cmd.Parameters.Add("@Rank", SqlDbType.Int).Value = iRank;

                cnn.Open();
                var rdr = cmd.ExecuteReader();
                // When there are no rows, every join fragment keeps the empty string it came in
                // with.
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // SqlDataReader name lookups fall back to a case-insensitive match, so
                        // spellings such as GLFilterJoin and glFilterJoin read the same column.
                        sBankFilterJoinCommaDelList = sBankFilterJoinCommaDelList + "\t\t\t\t\t\t," + rdr["bankFilterJoin"].ToString() + "\n";
                        sGLFilterJoinCommaDelList = sGLFilterJoinCommaDelList + "\t\t\t\t\t\t," + rdr["GLFilterJoin"].ToString() + "\n";
                        sBankFilterJoinCommaDelListWithb = sBankFilterJoinCommaDelListWithb + "\t\t\t\t ,b." + rdr["bankFilterJoin"].ToString() + "\n";
                        sGLFilterJoinCommaDelListWithg = sGLFilterJoinCommaDelListWithg + "\t\t\t\t ,g." + rdr["GLFilterJoin"].ToString() + "\n";
                        sBankFilterJoinFieldNameCommaDelList = sBankFilterJoinFieldNameCommaDelList + "\t\t\t\t,b." + rdr["bankFilterJoinFieldName"].ToString() + "\n";
                        sGLFilterJoinFieldNameCommaDelList = sGLFilterJoinFieldNameCommaDelList + "\t\t\t\t,g." + rdr["glFilterJoinFieldName"].ToString() + "\n";

                        // A row with bankFilterJoin Ref1 adds the column line ",Ref1 nvarchar(50)
                        // COLLATE Latin1_General_CI_AS", so every temp-table join column is
                        // declared as nvarchar(50).
                        sTempBankTablePart = sTempBankTablePart + "\t," + rdr["bankFilterJoin"].ToString() + "   nvarchar(50) COLLATE Latin1_General_CI_AS \n";
                        sTempGLTablePart = sTempGLTablePart + "\t," + rdr["glFilterJoin"].ToString() + "   nvarchar(50) COLLATE Latin1_General_CI_AS \n";

                        // With bankFilterJoin Ref1 and bankFilterJoinFieldName Reference, this
                        // adds ",Ref1 = b.Reference", which takes the value from the row aliased
                        // b.
                        sBankFilterJoinAssign = sBankFilterJoinAssign + "\t\t\t\t," + rdr["bankFilterJoin"].ToString() + " = b." + rdr["bankFilterJoinFieldName"].ToString() + "\n";
                        sGLFilterJoinAssign = sGLFilterJoinAssign + "\t\t\t\t," + rdr["GLFilterJoin"].ToString() + " = g." + rdr["GLFilterJoinFieldName"].ToString() + "\n";
                        // These pair the two sides crosswise, comparing the bank field with the GL
                        // join name and the GL field with the bank join name, each as an extra AND
                        // condition.
                        sBankJoinFieldNameAssign = sBankJoinFieldNameAssign + "\t\t\t\t\t AND b." + rdr["BankFilterJoinFieldName"].ToString() + " = g." + rdr["GLFilterJoin"].ToString() + "\n";
                        sGLJoinFieldNameAssign = sGLJoinFieldNameAssign + "\t\t\t\t\t AND g." + rdr["GLFilterJoinFieldName"].ToString() + " = b." + rdr["bankFilterJoin"].ToString() + "\n";

                        // These columns arrive as finished conditions and are copied verbatim;
                        // each line ends with a newline followed by a space.
                        sgbFilterJoinAssign = sgbFilterJoinAssign + "\t\t\t\t" + rdr["GLBankFilterJoinAssign"].ToString() + "\n ";
                        sbgFilterJoinAssign = sbgFilterJoinAssign + "\t\t\t\t" + rdr["BankGLFilterJoinAssign"].ToString() + "\n ";

                        // Many to Many joins
                        sBankFilterJoinAssignWithtb = sBankFilterJoinAssignWithtb + "\t\t\t\t\t AND t." + rdr["bankFilterJoin"].ToString() + " = b." + rdr["bankFilterJoinFieldName"].ToString() + "\n";
                        // In the many-to-many fragments both bank and GL rows join alias t on the
                        // bank join name, while the MO fragments below key t on the GL join name.
                        sGLFilterJoinAssignWithtg = sGLFilterJoinAssignWithtg + "\t\t\t\t\t AND t." + rdr["bankFilterJoin"].ToString() + " = g." + rdr["GLFilterJoinFieldName"].ToString() + "\n";
                        sGLFilterJoinAssignWithtgMO = sGLFilterJoinAssignWithtgMO + "\t\t\t\t\t AND t." + rdr["GLFilterJoin"].ToString() + " = g." + rdr["GLFilterJoinFieldName"].ToString() + "\n";
                        sBankFilterJoinAssignWithtbMO = sBankFilterJoinAssignWithtbMO + "\t\t\t\t\t AND t." + rdr["GLFilterJoin"].ToString() + " = b." + rdr["bankFilterJoinFieldName"].ToString() + "\n";

                    }
                }
                
                rdr.Close();

            }
            
            // The non-join filters are fetched after the join reader is closed, once for the GL
            // table name and once for the bank table name, each on its own connection.
            sGLFilterNonJoin = GetFilterNonJoin(IsTest, iConfigId, iRank, "GLTransaction");
            sBankFilterNonJoin = GetFilterNonJoin(IsTest, iConfigId, iRank, "BankTransaction");

            // A recon set id of -1 leaves both join fragments empty, which matches RunScript
            // sending DBNull for -1.
            if (iReconSetId == -1)
            {
                sBankReconSetFilterJoin = string.Empty;
                sGLReconSetFilterJoin = string.Empty;
            }
            else
            {
                // Otherwise the bank and GL rows are limited to accounts in the recon set by an
                // inner join on @ReconSetId, which RunScript binds; the id itself is never written
                // into the text.
                sBankReconSetFilterJoin = " inner join " + " BankAccount ba" +
                                          "          on " + " ba.BankAccountNo = b.BankAccountNo" +
                                          "             AND ba.ReconSetId = @ReconSetId";
                sGLReconSetFilterJoin = " inner join " + " GLAccount ga" +
                                          "          on " + " ga.GLAccountNo = g.GLAccountNo" +
                                          "             AND ga.ReconSetId = @ReconSetId";
            }
            
        }

        /// <summary>
        /// Get the filter Non join fields
        /// </summary>
        private string GetFilterNonJoin(Boolean IsTest, Int32 iConfigId, Int32 iRank, string sTableName)
        {
            // Each row's filter becomes one line starting with AND, so the result can follow an
            // existing condition; no rows gives an empty string.
            string sFilterNonJoin = string.Empty;

            var cmd = new SqlCommand();
            cmd.CommandTimeout = 1000;

            int iIsTest = 0;
            if (IsTest)
                iIsTest = 1;

            using (var cnn = sMainFunc.DBconnect())
            {
                cmd.Connection = cnn;
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 1000;

                cmd.CommandText = "exec spGetFilterNonJoin @ConfigId, @Rank, @TableName, @IsTest";
                cmd.Parameters.Add("@ConfigId", SqlDbType.Int).Value = iConfigId;
                cmd.Parameters.Add("@Rank", SqlDbType.Int).Value = iRank;
                // A null table name is sent as DBNull.
                cmd.Parameters.Add("@TableName", SqlDbType.NVarChar).Value = (object)sTableName ?? DBNull.Value;
                cmd.Parameters.Add("@IsTest", SqlDbType.Int).Value = iIsTest;
                cnn.Open();
                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    sFilterNonJoin = sFilterNonJoin + "\t\t\t\t AND " + reader["filter"].ToString() + "\n";

                }
                reader.Close();
             }
            return sFilterNonJoin;
        }

        /// <summary>
        /// THis function takes in a script, which is the template with parameter replacement, and executes it.  It also returns the value of the
        /// bank and GL tran inserted count.
        /// </summary>
        /// <param name="script">The script being run.</param>
        /// <param name="ReconSetId">The ReconSetId the script will be run against.</param>
        public void RunScript(string script, int ReconSetId, int AccountingPeriodId, DateTime startDate, DateTime endDate, int rank, int subRank, out Int64 bankTranInsertedCount, out Int64 glTranInsertedCount)
        {
            // The script runs as ad hoc text, and every parameter below is declared whether or not
            // the script uses it, so the template may refer to any of these names.
            var _cmd = new SqlCommand();
            _cmd.CommandType = CommandType.Text;
            _cmd.CommandTimeout = 1000;

            _cmd.Parameters.Add("@ReconSetId", SqlDbType.Int).Direction = ParameterDirection.Input;
            _cmd.Parameters.Add("@AccountingPeriodId", SqlDbType.Int).Direction = ParameterDirection.Input;
            _cmd.Parameters.Add("@StartMatchDate", SqlDbType.DateTime).Direction = ParameterDirection.Input;
            _cmd.Parameters.Add("@EndMatchDate", SqlDbType.DateTime).Direction = ParameterDirection.Input;
            _cmd.Parameters.Add("@ConfigId", SqlDbType.BigInt).Direction = ParameterDirection.Input;
            _cmd.Parameters.Add("@Rank", SqlDbType.Int).Direction = ParameterDirection.Input;
            _cmd.Parameters.Add("@SubRank", SqlDbType.Int).Direction = ParameterDirection.Input;
            // The script must assign both outputs; an output left unset comes back as DBNull, and
            // Convert.ToInt64 then throws InvalidCastException.
            _cmd.Parameters.Add("@BankTranInsertedCount", SqlDbType.BigInt).Direction = ParameterDirection.Output;
            _cmd.Parameters.Add("@GLTranInsertedCount", SqlDbType.BigInt).Direction = ParameterDirection.Output;

            using (var cnn = sMainFunc.DBconnect())
            {


                // A value of -1 is sent as SQL NULL, which pairs with the empty recon-set join
                // fragments built for -1.
                if (ReconSetId == -1)
                    _cmd.Parameters["@ReconSetId"].Value = DBNull.Value;
                else
                    _cmd.Parameters["@ReconSetId"].Value = ReconSetId;


                _cmd.Parameters["@AccountingPeriodId"].Value = AccountingPeriodId;
                _cmd.Parameters["@StartMatchDate"].Value = startDate;
                _cmd.Parameters["@EndMatchDate"].Value = endDate;
                _cmd.Parameters["@ConfigId"].Value = m_ConfigId;
                _cmd.Parameters["@Rank"].Value = rank;
                _cmd.Parameters["@SubRank"].Value = subRank;

                _cmd.CommandText = script;

                _cmd.Connection = cnn;
                _cmd.Connection.Open();

                // Output values are filled in only once execution completes, so they are read
                // after ExecuteNonQuery.
                _cmd.ExecuteNonQuery();

                    bankTranInsertedCount = Convert.ToInt64(_cmd.Parameters["@BankTranInsertedCount"].Value);
                    glTranInsertedCount = Convert.ToInt64(_cmd.Parameters["@GLTranInsertedCount"].Value);
                
            }
        }
        
        /// <summary>
        /// Counts back from today by the given number of days, weeks or months, and a negative
        /// number moves the date forward. The unit is matched case-insensitively, an unknown unit
        /// returns today, and a null unit throws NullReferenceException. For example, Week(s) with
        /// 2 gives today minus 14 days.
        /// </summary>
        internal DateTime GetCalculatedEndDate(string relativeRecPeriodEnd, int relativeRecPeriodEndNo)
        {
            DateTime endDate = DateTime.Today;
            DateTime todayDate = DateTime.Today;

            switch (relativeRecPeriodEnd.ToLower())
            {
                case "day(s)":
                    endDate = todayDate.AddDays(-(relativeRecPeriodEndNo));
                    break;
                case "week(s)":
                    endDate = todayDate.AddDays(-(7 * relativeRecPeriodEndNo));
                    break;
                case "month(s)":
                    // AddMonths clamps to the last day of the target month, so going back one
                    // month from the 31st can land on the 30th or earlier.
                    endDate = todayDate.AddMonths(-(relativeRecPeriodEndNo));
                    break;
                default:
                    break;
            }

            return endDate;
        }

        /// <summary>
        /// Counts back from dtEndDate rather than from today, using the same units, but an unknown
        /// unit returns today and not dtEndDate. For example, Day(s) with 10 gives a start ten days
        /// before the end date.
        /// </summary>
        internal DateTime GetCalculatedStartDate(string relativeRecPeriodStart, int relativeRecPeriodStartNo, DateTime dtEndDate)
        {
            DateTime startDate = DateTime.Today;

            switch (relativeRecPeriodStart.ToLower())
            {
                case "day(s)":
                    startDate = dtEndDate.AddDays(-(relativeRecPeriodStartNo));
                    break;
                case "week(s)":
                    startDate = dtEndDate.AddDays(-(7 * relativeRecPeriodStartNo));
                    break;
                case "month(s)":
                    startDate = dtEndDate.AddMonths(-(relativeRecPeriodStartNo));
                    break;
                default:
                    break;
            }

            return startDate;
        }

        #endregion

        #endregion
    }


}
