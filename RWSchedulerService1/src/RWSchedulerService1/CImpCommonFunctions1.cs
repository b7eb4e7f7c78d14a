/*
 * Loads an import file into the TempUpload table, tagging each row with the current Windows
 * account name. sfSaveToDatabase picks a loader from the file's extension: Excel and Access files
 * go through OLE DB, delimited text is split line by line, and fixed-width text is cut at stored
 * end positions. The loaders clear the account's rows first and read their settings from static
 * fields of RWschedVars1, and some write titles and column counts back there. The OLE DB and
 * fixed-width loaders bulk copy 22 columns by position, and several retry row by row through
 * cDataSet1.UploadData when that copy throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace RWSchedulerService1
{
    public static class CImpCommonFunctions1
    {
        /// <summary>
        /// Entry point for an import. The extension comes from a copy of WizImpFilePath1 with
        /// single quotes removed and spaces trimmed, but the loaders open WizImpFilePath1 as
        /// stored. Any exception that reaches this catch, including those from the OLE DB loader,
        /// which has no catch of its own, is logged only when DebLog is 1 and otherwise dropped, so
        /// the caller gets no signal either way.
        /// </summary>
        public static void sfSaveToDatabase()
        {
            string sFullPath;
            string fExt = null;


            string errMsg;

            Boolean fFixed;


            try
            {
                sFullPath = RWschedVars1.WizImpFilePath1;
                sFullPath = sFullPath.Replace("'", "");

                sFullPath = sFullPath.Trim();
                // The extension is the file name's own, in lower case. A path without one matches
                // no case below, and nothing is imported.
                fExt = "*" + Path.GetExtension(sFullPath).ToLowerInvariant();


                // The three text extensions share one case. The other values keep the "*" prefix,
                // which is the same "*.xls" style that sSaveAcc_ExcToDatabase_1 compares
                // WizImpFileExt against. Example: "Data.CSV" gives "*.csv", which becomes "Text",
                // and "Book.XLSX" gives "*.xlsx".
                if (fExt == "*.txt" || fExt == "*.csv" || fExt == "*.tab")
                    fExt = "Text";


                // Clears this account's staging rows before any loader runs. Each loader clears
                // again at its own start, so the account's rows are cleared whichever loader is
                // called and however it is reached.
                CImpCommonFunctions1.ClearTblTempUpload();


                fFixed = RWschedVars1.WizImprFixed;
                // The Excel and Access cases all call the same loader. That loader branches again,
                // this time on RWschedVars1.WizImpFileExt rather than on the extension found here,
                // so the two values must agree for the matching branch to run. An extension that
                // matches no case leaves only the cleared table.
                switch (fExt)
                {
                    case "*.xls":
                        CImpCommonFunctions1.sSaveAcc_ExcToDatabase_1();
                        break;
                    case "*.xlsx":
                        CImpCommonFunctions1.sSaveAcc_ExcToDatabase_1();
                        break;
                    case "*.mdb":
                        CImpCommonFunctions1.sSaveAcc_ExcToDatabase_1();
                        break;

                    // Text is treated as fixed-width when WizImprFixed is set, cut at the end
                    // positions in WizImpCharIndx. Otherwise each line is split on the characters
                    // of WizImpdelChar.
                    case "Text":
                        if (fFixed)
                            CImpCommonFunctions1.sSaveToDatabaseFixLen_1();
                        else
                            CImpCommonFunctions1.sSaveToDatabaseTXTandCSV();
                        break;
                }



            }
            catch (Exception ex)
            {
                errMsg = " fSaveToDatabase(): \n" + ex.Message;
                if (Properties.Settings.Default.DebLog == 1)
                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, errMsg);
            }
        }

        /// <summary>
        /// Runs spiwCleartblTempUpload with the trimmed current Windows account name, the same
        /// value the loaders filter and tag rows with. Errors are logged when DebLog is 1 and never
        /// rethrown, so a loader that follows still runs after a failed clear.
        /// </summary>
        public static void ClearTblTempUpload()
        {
            using (var sqlCon = sMainFunc.DBconnect())
            {
                try
                {
                    sqlCon.Open();
                    var sqlComm = new SqlCommand();
                    sqlComm.Connection = sqlCon;
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    sqlComm.CommandText = "spiwCleartblTempUpload";

                    sqlComm.Parameters.Add("@LastUpdatedBy", SqlDbType.NVarChar);

                    sqlComm.Parameters["@LastUpdatedBy"].Value= WindowsIdentity.GetCurrent().Name.Trim();


                    sqlComm.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    string errMsg;
                    errMsg = "ClrTblTempUpload() Error:" + ex.Message;
                    if (Properties.Settings.Default.DebLog == 1)
                        sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, errMsg);
                }

                finally
                {
                    sqlCon.Close();
                }
            }
        }

        /// <summary>
        /// Fixed-width loader. Each WizImpCharIndx entry is the end position of a column, and a
        /// column runs from the previous end (0 for the first) up to its own end. Rows are built in
        /// a DataSet shaped by a SELECT of this account's TempUpload rows and then bulk copied to
        /// dbo.TempUpload. If the bulk copy throws, the rows go to cDataSet1.UploadData instead.
        /// </summary>
        public static void sSaveToDatabaseFixLen_1()
        {
            CImpCommonFunctions1.ClearTblTempUpload();

            string arrLine = null;
            const int cArrs = 20;
            var colMaps = new string[cArrs];
            var fi = new FileInfo(RWschedVars1.WizImpFilePath1);
            StreamReader rdr = fi.OpenText();
            int i;

            // ######   Sort out datlines and charindex
            int cMax;
            // WizImpPline and WizImpCharIndx are both sorted ascending in place: each is copied to
            // an array, sorted, and the list is refilled. The boundary order matters because field
            // lengths are differences of neighbouring entries, and an unsorted list such as {12,
            // 5} would give a negative length and make Substring throw.
            cMax = RWschedVars1.WizImpPline.Count;
            var arrInt = new int[cMax];
            RWschedVars1.WizImpPline.CopyTo(arrInt, 0);
            Array.Sort(arrInt);
            RWschedVars1.WizImpPline.Clear();
            i = 0;
            for (i = 0; i <= cMax - 1; i++)
                RWschedVars1.WizImpPline.Add(arrInt[i]);

            Array.Clear(arrInt, 0, arrInt.Length);
            arrInt = new int[RWschedVars1.WizImpCharIndx.Count];
            cMax = RWschedVars1.WizImpCharIndx.Count;
            RWschedVars1.WizImpCharIndx.CopyTo(arrInt, 0);
            Array.Sort(arrInt);
            RWschedVars1.WizImpCharIndx.Clear();
            i = 0;
            for (i = 0; i <= cMax - 1; i++)
                RWschedVars1.WizImpCharIndx.Add(arrInt[i]);

            Array.Clear(arrInt, 0, arrInt.Length);

            i = 0;
            // The loop below fills ds.Tables[0] by ordinal and relies on the column order of this
            // SELECT: Id, Attribute01 to Attribute20, then LastUpdatedBy, which is 22 columns.
            using (var sqlCon = sMainFunc.DBconnect())
            {
                sqlCon.Open();
                var sqlComm = new SqlCommand();
                sqlComm.Connection = sqlCon;
                sqlComm.CommandText = " Select Id, Attribute01,Attribute02,Attribute03,Attribute04,Attribute05,Attribute06,Attribute07,Attribute08,Attribute09,Attribute10,Attribute11,Attribute12,Attribute13,Attribute14,Attribute15,Attribute16,Attribute17,Attribute18,Attribute19,Attribute20,LastUpdatedBy FROM TempUpload WHERE LastUpdatedBy=@LastUpdatedBy";
                sqlComm.Parameters.AddWithValue("@LastUpdatedBy", WindowsIdentity.GetCurrent().Name.Trim());

                var adp = new SqlDataAdapter();
                var ds = new DataSet();
                adp.SelectCommand = sqlComm;
                adp.Fill(ds);



                try
                {
                    {
                        int ColEnd;
                        int j;
                        ColEnd = 0;
                        // One pass per ReadLine. i counts every read, the header included, so it
                        // is the line's zero-based index and is stored as the row's Id. The loop
                        // ends after the read that returns null, and that read adds no row.
                        do
                        {
                            DataRow nrow = ds.Tables[0].NewRow();
                            // read line in text file
                            arrLine = rdr.ReadLine();
                            if (arrLine != null)
                            {


                                // Lines of 2000 characters or more are kept as they are. Every
                                // boundary must lie within the padded length, or Substring throws
                                // and the whole file ends in the outer catch with nothing copied.
                                if (arrLine.Length < 2000)
                                {
                                    // Padded to 2000 characters, so that column boundaries past
                                    // the end of a short line give blank fields.
                                    arrLine = arrLine.PadRight(2000, ' ');
                                }


                                // Fill out Titles
                                if (!RWschedVars1.WizImpFirstLineColNames && i == 0)
                                {
                                    // Without a header line, default titles ColumnTitle00,
                                    // ColumnTitle01 and so on are written, one per boundary, so
                                    // WizImpColTitles needs at least WizImpCharIndx.Count slots.
                                    string cs;
                                    cs = null;

                                    j = 0;
                                    while (j < RWschedVars1.WizImpCharIndx.Count)
                                    {
                                        cs = j.ToString("00");

                                        RWschedVars1.WizImpColTitles[j] = "ColumnTitle" + cs;
                                        j++;
                                    }
                                }


                                // With a header line, the first line supplies titles and does not
                                // become a data row. Each header field is cut at the same
                                // boundaries and kept untrimmed, and it marks its column as
                                // checked in WizImpChkCol. A blank field gets "No Title" plus its
                                // two-digit index, e.g. "No Title03". WizImpNoCols is then set to
                                // the boundary count.
                                if (RWschedVars1.WizImpFirstLineColNames & i == 0)
                                {

                                    j = 0;
                                    ColEnd = 0;
                                    while (j < RWschedVars1.WizImpCharIndx.Count)
                                    {
                                        {
                                            colMaps[j] = arrLine.Substring(ColEnd, RWschedVars1.WizImpCharIndx[j] - ColEnd);
                                        }
                                        ColEnd = RWschedVars1.WizImpCharIndx[j];
                                        RWschedVars1.WizImpChkCol[j] = true;
                                        if (colMaps[j].Trim() != string.Empty & !(colMaps[j] == null))
                                            RWschedVars1.WizImpColTitles[j] = colMaps[j];
                                        else
                                        {
                                            string cj = Convert.ToString(j);
                                            if (j < 10)
                                                cj = "0" + cj;
                                            RWschedVars1.WizImpColTitles[j] = "No Title" + cj;
                                        }

                                        j++;
                                    }
                                    RWschedVars1.WizImpNoCols = RWschedVars1.WizImpCharIndx.Count;


                                }
                                else if (i > 0 | (!RWschedVars1.WizImpFirstLineColNames & i == 0))
                                {
                                    {
                                        j = 0;
                                        ColEnd = 0;
                                        while (j < RWschedVars1.WizImpCharIndx.Count)
                                        {
                                            colMaps[j] = arrLine.Substring(ColEnd, RWschedVars1.WizImpCharIndx[j] - ColEnd).Trim();
                                            ColEnd = RWschedVars1.WizImpCharIndx[j];
                                            j++;
                                        }
                                        j = 0;
                                    }

                                    j = 0;
                                    {
                                        // Fills all 22 row columns by ordinal. Column 0 gets the
                                        // line index, columns 1 to Count get the fields, the rest
                                        // up to 20 get the literal text "null", and column 21 gets
                                        // the account name. With the three boundaries above,
                                        // columns 4 to 20 hold "null".
                                        while (j < cArrs + 2)
                                        {
                                            {
                                                if (j == 0)
                                                    nrow[j] = i;
                                                else if (j <= RWschedVars1.WizImpCharIndx.Count && j > 0)
                                                    nrow[j] = colMaps[j - 1];

                                                else if (j > RWschedVars1.WizImpCharIndx.Count && j < cArrs + 1)
                                                    nrow[j] = "null";
                                                else if (j == cArrs + 1)
                                                    nrow[j] = WindowsIdentity.GetCurrent().Name;
                                            }
                                            j++;
                                        }
                                    }
                                    // Only lines that pass the branch above become rows, so with a
                                    // header line the first row's Id is 1.
                                    ds.Tables[0].Rows.Add(nrow);
                                }




                            }

                            i++;
                        }
                        while (!(arrLine == null));
                        ds.AcceptChanges();
                        bool bulkFailed = false;
                        // With no column mappings set, SqlBulkCopy matches source to destination
                        // columns by position. The 22 columns of ds.Tables[0] must therefore line
                        // up in order with the columns of dbo.TempUpload.
                        using (var updatebulk = new SqlBulkCopy(sqlCon))
                        {
                            {
                                updatebulk.DestinationTableName = "dbo.TempUpload";
                                try
                                {
                                    {
                                        updatebulk.WriteToServer(ds.Tables[0]);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    string errMsg;
                                    errMsg = "sSaveToDatabaseFixLen_1() Error: " + ex.Message;
                              
                                    if (Properties.Settings.Default.DebLog == 1)
                                        sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, errMsg);
                                    // The flag carries the failure out of the using block, so the
                                    // fallback decision is made after the bulk copy object has
                                    // been disposed.
                                    bulkFailed = true;
                                }
                                finally
                                {
                                    ds.Dispose();
                                    rdr.Dispose();
                                }
                            }
                        }

                        // Fallback: Id and LastUpdatedBy are removed, leaving the twenty Attribute
                        // columns, and a copy of the table is passed to cDataSet1.UploadData.
                        if (bulkFailed)
                        {
                            {
                                var cs1 = new cDataSet1();
                                var ds1 = cs1.FillData();  // Create Structure for Structured TRansaction Data
                                ds1.Tables[0].Clear();

                                ds.Tables[0].Columns.Remove("Id");
                                ds.Tables[0].Columns.Remove("LastUpdatedBy");

                                ds1 = ds.Copy();
                                cs1.UploadData(ds1);
                            }
                        }


                    }
                } catch (Exception ex)
                {
                    // Any exception from reading, cutting, copying or the fallback lands here and
                    // is logged when DebLog is 1, and the method then returns normally.
                    string errMsg;
                    errMsg = "sSaveToDatabaseFixLen_1():   \n" + ex.Message;
                    if (Properties.Settings.Default.DebLog == 1)
                        sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId,errMsg);


                }
                finally
                {
                    sqlCon.Close();
                    rdr.Dispose();
                }
            }

        }




        public static void sUpdatetblColTitles(string[] Coltitles)
        {
            using (var sqlCon = sMainFunc.DBconnect())
            {
                try
                {
                    sqlCon.Open();
                    var sqlComm = new SqlCommand();
                    sqlComm.Connection = sqlCon;
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    sqlComm.CommandText = "spiwUpdateColumnTitles";

                    {
                        int i;
                        int j;
                        string s;
                        j = 1;
                        i = 0;
                        s = null;
                        while (i <= RWschedVars1.WizImpNoCols - 1)
                        {
                            if (RWschedVars1.WizImpChkCol[i])
                            {
                                s = j.ToString("00");
                                sqlComm.Parameters.Add("@Title" + s, SqlDbType.NVarChar);
                                if (RWschedVars1.WizImpFirstLineColNames)
                                {
                                    sqlComm.Parameters["@Title" + s].Value = Coltitles[i];
                                    RWschedVars1.WizImpColTitles[j - 1] = Coltitles[i];
                                }
                                else
                                {
                                    sqlComm.Parameters["@Title" + s].Value = "Column " + j.ToString();
                                    RWschedVars1.WizImpColTitles[j - 1] = "Column " + j.ToString();
                                }

                                j += 1;
                            }

                            i += 1;
                        }
                        sqlComm.ExecuteNonQuery();
                    }
                }
                finally
                {
                    sqlCon.Close();
                }
            }
        }

        /// <summary>
        /// Delimited text loader. Titles are sent before the file is read, once with a 20-slot
        /// array that holds no values, and again with the header's fields when there is a header.
        /// Rows go into a DataTable bound to a SqlDataAdapter, and its SqlCommandBuilder generates
        /// the INSERT that Update runs for each added row.
        /// </summary>
        public static void sSaveToDatabaseTXTandCSV()
        {
            CImpCommonFunctions1.ClearTblTempUpload();
            string[] colMaps = new string[20];
            sUpdatetblColTitles(colMaps); //  Send List of checked column Titles to SQl Server



            var fi = new FileInfo(RWschedVars1.WizImpFilePath1);
            StreamReader rdr = fi.OpenText();
            // Every character of WizImpdelChar acts as a separator, so a setting of ",;" splits on
            // both commas and semicolons.
            char[] delim = RWschedVars1.WizImpdelChar.ToCharArray();
            var colMapsx = new string[RWschedVars1.WizImpNoCols];
            int i, j;
            string S;
            if (RWschedVars1.WizImpFirstLineColNames)
            {
                // The header line is read here, so the data loop starts at the next line. Split
                // stops at WizImpNoCols parts, and the last part keeps any remaining text along
                // with its delimiters: "a,b,c,d" with three columns gives "a", "b" and "c,d".
                colMaps = rdr.ReadLine().Split(delim, RWschedVars1.WizImpNoCols);
                colMaps.CopyTo(colMapsx, 0);
                sUpdatetblColTitles(colMapsx);
            }
            else
            {
                // Without a header, checked columns are titled "Column 01", "Column 02" and so on,
                // in order of position. This replaces the unpadded "Column n" titles that
                // sUpdatetblColTitles just wrote, but only in WizImpColTitles; the database keeps
                // the unpadded form.
                i = 0;
                j = 1;
                S = null;
                while (i < RWschedVars1.WizImpNoCols)
                {
                    S = j.ToString("00");
                    {
                        if (RWschedVars1.WizImpChkCol[i])
                        {
                            // The titles fill from index 0, as in the other loaders.
                            RWschedVars1.WizImpColTitles[j - 1] = "Column " + S;
                            j += 1;
                        }
                    }
                    i += 1;
                }
            }

            string arrLine = null;
            using (var sqlCon = sMainFunc.DBconnect())
            {
                {
                    // Attribute01 to Attribute20 come first in this SELECT, so row ordinal j is
                    // Attribute(j+1). Id, DateLastUpdated and LastUpdatedBy follow and are set by
                    // name. FillSchema brings the source's column types and key information, which
                    // the command builder needs. The adapter opens and closes the connection
                    // itself for Fill and Update.
                    string selQuery = "SELECT  Attribute01, Attribute02, Attribute03, Attribute04, Attribute05, Attribute06, Attribute07, Attribute08, Attribute09, Attribute10, Attribute11, Attribute12, Attribute13, Attribute14, Attribute15, Attribute16, Attribute17, Attribute18, Attribute19, Attribute20, Id,  DateLastUpdated, LastUpdatedBy FROM TempUpload WHERE LastUpdatedBy = @LastUpdatedBy";
                    var sqlDa = new SqlDataAdapter(selQuery, sqlCon);
                    sqlDa.SelectCommand.Parameters.AddWithValue("@LastUpdatedBy", WindowsIdentity.GetCurrent().Name.Trim());
                    var sqlComBuilder = new SqlCommandBuilder(sqlDa);
                    var dt = new DataTable();
                    sqlDa.FillSchema(dt, SchemaType.Source);
                    sqlDa.Fill(dt);

                    // Read from text file and fill datatable

                    i = 0;
                    j = 0;
                    int m = 0;
                    DataRow nrow;
                    try
                    {
                        do
                        {
                            nrow = dt.NewRow();
                            arrLine = rdr.ReadLine();
                            if (arrLine != null)
                            {
                                m += 1;
                                // Each line splits into at most 20 parts. Parts whose WizImpChkCol
                                // entry is true go to consecutive Attribute columns, and unchecked
                                // parts are skipped. Example: "x;y;z" with checks {true, false,
                                // true} gives Attribute01 = "x" and Attribute02 = "z".
                                // WizImpChkCol needs an entry for every part.
                                colMaps = arrLine.Split(delim, 20);
                                i = 0;
                                j = 0;
                                // The body runs at least once, so an empty line, which splits into
                                // one empty string, still adds a row, with Attribute01 set to an
                                // empty string when column 0 is checked.
                                do
                                {
                                    if (RWschedVars1.WizImpChkCol[i])
                                    {
                                        nrow[j] = colMaps[i];
                                        j += 1;
                                    }


                                    i += 1;
                                }
                                while (!(i > colMaps.Length - 1));
                                nrow["DateLastUpdated"] = DateTime.Now;
                                nrow["LastUpdatedBy"] = WindowsIdentity.GetCurrent().Name;

                                dt.Rows.Add(nrow);
                            }

                            j += 1;
                        }
                        while (!(arrLine == null));

                        // Nothing reaches the database before this call. An exception from
                        // reading, splitting or inserting is caught below and logged when DebLog
                        // is 1.
                        sqlDa.Update(dt);
                       // Update Debug Log
                        if (Properties.Settings.Default.DebLog == 1)
                            sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "(dt.Columns.Count, dt.Rows.Count)= (" + dt.Columns.Count.ToString() + ", " + dt.Rows.Count.ToString() + ")");

                    }
                    catch (Exception ex)
                    {
                        string errMsg;
                        errMsg = "Error in SaveToDatabaseTXTandCSV(). Error Message: \n" + ex.Message;
                        if (Properties.Settings.Default.DebLog == 1)
                            sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, errMsg);
                    }
                    finally
                    {
                        rdr.Dispose();
                    }

                }
            }
        }

        /// <summary>
        /// Reads the column mappings for configuration WizImpConfId through spiwGetMappings. The
        /// table name is "BankTransaction" only when WizImpBsDataImport is set and
        /// WizImpGlDataImport is not; both set, or neither, gives "GLTransaction". On error the
        /// method returns the empty DataTable made at the start, with no columns, rather than
        /// throwing.
        /// </summary>
        public static DataTable sGetTblMappings()
        {
            var dtMapping = new DataTable();
            var dsMapping = new DataSet();
            using (var sqlCon = sMainFunc.DBconnect())
            {
                try
                {
                    sqlCon.Open();
                    var sqlComm = new SqlCommand("spiwGetMappings", sqlCon);
                    sqlComm.CommandType = CommandType.StoredProcedure;
                    sqlComm.Parameters.Add("@ConfigId", SqlDbType.BigInt);
                    sqlComm.Parameters.Add("@TableName", SqlDbType.NVarChar);
                    sqlComm.Parameters["@ConfigId"].Value = RWschedVars1.WizImpConfId;
                    if (RWschedVars1.WizImpBsDataImport && !RWschedVars1.WizImpGlDataImport)
                        sqlComm.Parameters["@TableName"].Value = "BankTransaction";
                    else
                        sqlComm.Parameters["@TableName"].Value = "GLTransaction";
                    var sqladap = new SqlDataAdapter(sqlComm);
                    sqladap.Fill(dsMapping);
                    dtMapping = dsMapping.Tables[0];
                }

                catch (Exception ex)
                {
                    string errMsg;
                    errMsg = "sGetTblMappings(): " + ex.Message;
                    if (Properties.Settings.Default.DebLog == 1)
                        sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, errMsg);
                }

                finally
                {
                    sqlCon.Close();
                }
            }

            return dtMapping;
        }

        /// <summary>
        /// Excel and Access loader. Each branch first reads the source with SELECT * to learn its
        /// column count and names. It then builds a second SELECT with 22 columns in TempUpload's
        /// order: the literal '1', one column per checked source column, 'null' literals up to
        /// twenty attributes, and the account name as a literal. That result is bulk copied by
        /// position. Exceptions pass through the finally, which disposes ds1, to sfSaveToDatabase's
        /// catch.
        /// </summary>
        public static void sSaveAcc_ExcToDatabase_1()
        {
            CImpCommonFunctions1.ClearTblTempUpload();


            {
                var cs = new cDataSet1();
                DataSet ds1 = cs.FillData();  // Create Structure for Structured Transaction Data
                ds1.Tables[0].Clear();

                try
                {
                    string excelConnString;
                    string excelSchemaTable;
                    string connString;
                    OleDbCommand cmd;
                    OleDbDataReader dataRdr;
                    int cCols, Cols;
                    string selStrAs;


                    string selStr;





                    // Matched against the "*.ext" form with a lower-case extension. Any other
                    // value runs no branch and leaves TempUpload cleared.
                    switch (RWschedVars1.WizImpFileExt)
                    {

                        case "*.xlsx":
                            {

                                var connection = new OleDbConnection();
                                // .xlsx files use the ACE provider. The sheet is read by the
                                // bracket-quoted WizImpWorksheetName, so Sheet1$ becomes
                                // [Sheet1$].
                                excelConnString = sOleDbConnString("Microsoft.ACE.OLEDB.12.0", "Excel 12.0 Xml;HDR=No");
                                connection.ConnectionString = excelConnString;
                                connection.Open();
                                var excelschema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });

                                {
                                    excelSchemaTable = sQuoteOleDbName(RWschedVars1.WizImpWorksheetName);
                                    connString = "SELECT * FROM " + excelSchemaTable;
                                    cmd = new OleDbCommand(connString, connection);
                                    dataRdr = cmd.ExecuteReader();
                                    cCols = dataRdr.FieldCount;
                                    Cols = 1;
                                    selStrAs = string.Empty;
                                    do
                                    {



                                        // Cols is 1-based over the sheet's columns. Each checked
                                        // column is selected under its own quoted name and aliased
                                        // by its position, zero-padded below 10, so checked column
                                        // 3 becomes [name]  AS 'Attribute03'. WizImpChkCol needs
                                        // at least as many entries as the sheet has columns.
                                        if (RWschedVars1.WizImpChkCol[Cols - 1])
                                        {
                                            if (Cols < 10)
                                            {
                                                selStrAs = selStrAs + sQuoteOleDbName(dataRdr.GetName(Cols - 1)) + "  AS 'Attribute0" + Cols + "',";
                                            }
                                            else
                                            {
                                                selStrAs = selStrAs + sQuoteOleDbName(dataRdr.GetName(Cols - 1)) + "  AS 'Attribute" + Cols + "',";
                                            }
                                        }




                                        Cols += 1;
                                    }
                                    while (Cols <= cCols);



                                    int noSelCols;
                                    // The padding count comes from every true entry of
                                    // WizImpChkCol, not only those within the sheet. Example:
                                    // three checked columns give Cols 4 to 20, which is seventeen
                                    // 'null' literals. Adding '1' and the name, the SELECT has 1 +
                                    // 3 + 17 + 1 = 22 columns. Bulk copy matches by position, so
                                    // the aliases play no part in it.
                                    noSelCols = RWschedVars1.WizImpChkCol.Count(p => p);

                                    Cols = noSelCols + 1;
                                    while (Cols < 21)
                                    {
                                        selStrAs += "'null',";
                                        Cols += 1;
                                    }

                                    // The account name is embedded as a string literal with each
                                    // single quote doubled, so a name containing an apostrophe
                                    // stays one literal.
                                    selStr = "SELECT '1'," + selStrAs + "'" + WindowsIdentity.GetCurrent().Name.Replace("'", "''") + "' FROM " + excelSchemaTable;///This is for upload data and not transaction data
                                    OleDbCommand oleComm;
                                    oleComm = new OleDbCommand(selStr, connection);
                                    DataSet oledSet;
                                    oledSet = new DataSet();
                                    var oledAdp = new OleDbDataAdapter(oleComm);
                                    oledAdp.Fill(oledSet);

                                    // The .xlsx connection uses HDR=No, as the .xls one does, so
                                    // the header row, if the file has one, is the first row here.
                                    if (RWschedVars1.WizImpFirstLineColNames && oledSet.Tables[0].Rows.Count > 0)
                                        oledSet.Tables[0].Rows.RemoveAt(0);

                                    // A separate SQL connection carries the bulk copy while the
                                    // OLE DB connection stays open until the finally below.
                                    using (var sqlCon2 = sMainFunc.DBconnect())
                                    {
                                        sqlCon2.Open();
                                        using (var updatebulk2 = new SqlBulkCopy(sqlCon2))
                                        {
                                            updatebulk2.DestinationTableName = "dbo.TempUpload";


                                            try
                                            {
                                                // An .xlsx import that fails leaves TempUpload
                                                // cleared; it has no fallback path.
                                                updatebulk2.WriteToServer(oledSet.Tables[0]);

                                            }

                                            catch (Exception ex)
                                            {
                                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "sSaveAcc_ExcToDatabase_1() xlsx Bulkcopy Error: " + ex.Message);
                                            }
                                            finally
                                            {
                                                // Releases the OLE DB objects and closes the source
                                                // connection whether or not the copy succeeded.
                                                oledSet.Dispose();
                                                dataRdr.Dispose();
                                                oledAdp.Dispose();
                                                connection.Close();
                                                connection.Dispose();
                                            }


                                        }

                                    }
                                    break;
                                }



                            }

                        case "*.xls":
                            {
                                var connection = new OleDbConnection();
                                // .xls files use the Jet provider. With HDR=No the provider names
                                // columns F1, F2 and so on, so this branch selects by "F" plus the
                                // position instead of reading names. IMEX=1 asks the driver to
                                // read columns of mixed types as text.
                                excelConnString = sOleDbConnString("Microsoft.Jet.OLEDB.4.0", "Excel 8.0;HDR=No;IMEX=1");
                                connection.ConnectionString = excelConnString;
                                connection.Open();
                                var excelschema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });

                                excelSchemaTable = sQuoteOleDbName(RWschedVars1.WizImpWorksheetName);

                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "RWschedVars1.WizImpWorksheetName: " + RWschedVars1.WizImpWorksheetName);


                                connString = "SELECT * FROM " + excelSchemaTable;
                                cmd = new OleDbCommand(connString, connection);
                                dataRdr = cmd.ExecuteReader();
                                cCols = dataRdr.FieldCount;

                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "NoColsWsheet= " + cCols);

                                Cols = 1;
                                selStrAs = string.Empty;
                                // Example: a four-column sheet with checks {true, false, true,
                                // true} gives "F1  AS 'Attribute01',F3  AS 'Attribute03',F4  AS
                                // 'Attribute04',".
                                for (Cols = 1; Cols <= cCols; Cols++)
                                {

                                    if (RWschedVars1.WizImpChkCol[Cols - 1])
                                    {
                                        if (Cols < 10)
                                        {
                                            selStrAs = selStrAs + "F" + Cols + "  AS 'Attribute0" + Cols + "',";
                                        }
                                        else
                                        {
                                            selStrAs = selStrAs + "F" + Cols + "  AS 'Attribute" + Cols + "',";
                                        }
                                    }
                                }




                                int noSelCols;
                                noSelCols = RWschedVars1.WizImpChkCol.Count(p => p);

                                // This log line reads WizImpChkCol[0] to [3], so with DebLog at 1
                                // the array needs at least four entries.
                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "RWschedVars1.WizImpChkCol values cols [0] to [3]: " + RWschedVars1.WizImpChkCol[0].ToString() + ";" + RWschedVars1.WizImpChkCol[1].ToString() + ";" + RWschedVars1.WizImpChkCol[2].ToString() + ";" + RWschedVars1.WizImpChkCol[3].ToString() + ";");

                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "NoSelCols = " + noSelCols);

                                Cols = noSelCols + 1;
                                while (Cols < 21)
                                {
                                    selStrAs += "'null',";
                                    Cols += 1;
                                }

                                selStr = "SELECT '1'," + selStrAs + "'" + WindowsIdentity.GetCurrent().Name.Replace("'", "''") + "' FROM " + excelSchemaTable;  //This is for upload data and not transaction data
                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "sWorksheet: " + excelSchemaTable);

                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "query String (qString)= " + selStr);

                                OleDbCommand oleComm;
                                oleComm = new OleDbCommand(selStr, connection);
                                DataSet oledSet;
                                oledSet = new DataSet();
                                var oledAdp = new OleDbDataAdapter(oleComm);

                                oledAdp.Fill(oledSet);

                                if (RWschedVars1.WizImpFirstLineColNames)
                                    oledSet.Tables[0].Rows.RemoveAt(0);

                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "sSaveAcc_ExcToDatabase_1(); dOleSet.Tables[0].Rows.Count=  " + oledSet.Tables[0].Rows.Count + ";  dOleSet.Tables[0].Columns.Count=   " + oledSet.Tables[0].Columns.Count);
                                // With DebLog at 1 this reads columns 0 to 14 of row 0, so the
                                // result must have at least one row left after the header removal.
                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "Row[0] Columns 0-14: " + oledSet.Tables[0].Rows[0][0].ToString() + "," + oledSet.Tables[0].Rows[0][1].ToString() + "," + oledSet.Tables[0].Rows[0][2].ToString() + "," + oledSet.Tables[0].Rows[0][3].ToString() + "," + oledSet.Tables[0].Rows[0][4].ToString() + "," + oledSet.Tables[0].Rows[0][5].ToString() + "," + oledSet.Tables[0].Rows[0][6].ToString() + "," + oledSet.Tables[0].Rows[0][7].ToString() + "," + oledSet.Tables[0].Rows[0][8].ToString() + "," + oledSet.Tables[0].Rows[0][9].ToString() + "," + oledSet.Tables[0].Rows[0][10].ToString() + "," + oledSet.Tables[0].Rows[0][11].ToString() + "," + oledSet.Tables[0].Rows[0][12].ToString() + "," + oledSet.Tables[0].Rows[0][13].ToString() + "," + oledSet.Tables[0].Rows[0][14].ToString() + ";");

                                bool bulkFailed = false;
                                using (var sqlCon2 = sMainFunc.DBconnect())
                                {
                                    sqlCon2.Open();
                                    using (var updatebulk2 = new SqlBulkCopy(sqlCon2))
                                    {
                                        updatebulk2.DestinationTableName = "dbo.TempUpload";


                                        try
                                        {
                                            updatebulk2.WriteToServer(oledSet.Tables[0]);

                                            if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                                sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "BulkCopy Executed");
                                        }

                                        catch (Exception ex)
                                        {
                                            if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                                sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "sSaveAcc_ExcToDatabase_1() Excel Bulkcopy Error: " + ex.Message);
                                            bulkFailed = true;
                                        }
                                        finally
                                        {
                                            // Unlike the .xlsx branch, the source connection stays
                                            // open here. It is closed below, either on success or
                                            // after the retry.
                                            oledSet.Dispose();
                                            dataRdr.Dispose();
                                            oledAdp.Dispose();
                                        }


                                    }


                                }

                                // On success the case ends here, with the connection closed.
                                // Otherwise TempUpload is cleared again so that rows from the
                                // partly failed bulk copy are not kept alongside the row-by-row copy.
                                if (!bulkFailed)
                                {
                                    connection.Close();
                                    connection.Dispose();
                                    break;
                                }

                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "Alternative Path Executed");
                                // The retry reads the sheet again on a new connection with the
                                // same settings. It copies values row by row instead of through
                                // the 22-column SELECT.
                                CImpCommonFunctions1.ClearTblTempUpload();
                                var connection2 = new OleDbConnection();
                                excelConnString = sOleDbConnString("Microsoft.Jet.OLEDB.4.0", "Excel 8.0;HDR=No;IMEX=1");
                                connection2.ConnectionString = excelConnString;
                                connection2.Open();
                                var excelschema2 = connection2.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });

                                excelSchemaTable = sQuoteOleDbName(RWschedVars1.WizImpWorksheetName);
                                string selconnString;
                                selconnString = "SELECT * FROM " + excelSchemaTable;
                                OleDbCommand cmd2;
                                cmd2 = new OleDbCommand(selconnString, connection2);
                                OleDbDataReader dataRdr2;
                                dataRdr2 = cmd2.ExecuteReader();

                                int Rnum = 1;
                                int cCol1 = 0;

                                // WizImpNoCols is reset from the reader on every row and capped at
                                // 20, so after this branch it holds the sheet's column count, at
                                // most 20. Rnum counts reader rows from 1, and row 1 is skipped
                                // only when the first line holds column names.
                                while (dataRdr2.Read())
                                {
                                    {
                                        RWschedVars1.WizImpNoCols = dataRdr2.FieldCount;
                                        if (RWschedVars1.WizImpNoCols > 20)
                                            RWschedVars1.WizImpNoCols = 20;
                                    }

                                    cCol1 = 0;

                                    if (Rnum != 1 || (Rnum == 1 && !RWschedVars1.WizImpFirstLineColNames))
                                    {



                                        {
                                            cCol1 = 0;
                                            int trCol = 0;
                                            var nrow = ds1.Tables[0].NewRow();
                                            // Checked columns fill ds1's columns from ordinal 0
                                            // upward with no gaps. With checks {true, false,
                                            // true}, source columns 0 and 2 land in ds1 columns 0
                                            // and 1. Values are stored as their ToString text, so
                                            // a DBNull becomes an empty string.
                                            for (cCol1 = 0; cCol1 < RWschedVars1.WizImpNoCols; cCol1++)
                                            {


                                                if (RWschedVars1.WizImpChkCol[cCol1])
                                                {
                                                    nrow[trCol] = dataRdr2[cCol1].ToString();
                                                    trCol += 1;
                                                }
                                            }

                                            ds1.Tables[0].Rows.Add(nrow);
                                        }

                                    }

                                    Rnum += 1;

                                }


                                ds1.Tables[0].AcceptChanges();
                                ds1.AcceptChanges();
                                // The collected rows go to UploadData on the same cDataSet1 object
                                // whose FillData produced ds1.
                                cs.UploadData(ds1);
                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, " sSaveAcc_ExcToDatabase_1() Alternative Path,ds1(Rows,Cols) =  (" + ds1.Tables[0].Rows.Count + ", " + ds1.Tables[0].Columns.Count + ")");
                                // This closes the first connection, then the second.
                                connection.Close();
                                connection.Dispose();
                                dataRdr2.Dispose();
                                cmd2.Dispose();
                                connection2.Close();
                                connection2.Dispose();
                                break;








                            }

                        case "*.mdb":
                            {
                                // Access tables are read by the name in WizImpWorksheetName, and
                                // the connection string carries no extended properties.
                                CImpCommonFunctions1.ClearTblTempUpload();
                                var connection = new OleDbConnection();
                                excelConnString = sOleDbConnString("Microsoft.Jet.OLEDB.4.0", null);
                                connection.ConnectionString = excelConnString;
                                connection.Open();
                                var excelschema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
                                excelSchemaTable = sQuoteOleDbName(RWschedVars1.WizImpWorksheetName);
                                connString = "SELECT * FROM " + excelSchemaTable;
                                cmd = new OleDbCommand(connString, connection);
                                dataRdr = cmd.ExecuteReader();
                                cCols = dataRdr.FieldCount;
                                Cols = 1;
                                selStrAs = string.Empty;
                                do
                                {
                                    // Column names are trimmed before quoting. Each checked column
                                    // is aliased as "Attribute0" plus its 1-based position, and
                                    // the aliases do not affect the positional bulk copy.
                                    if (RWschedVars1.WizImpChkCol[Cols - 1])
                                    {
                                        selStrAs = selStrAs + sQuoteOleDbName(dataRdr.GetName(Cols - 1).Trim()) + "  AS 'Attribute0" + Cols + "',";
                                    }
                                    Cols += 1;

                                } while (Cols <= cCols);



                                int noSelCols;

                                noSelCols = RWschedVars1.WizImpChkCol.Count(p => p);

                                Cols = noSelCols + 1;
                                while (Cols < 21)
                                {
                                    selStrAs += "'null',";
                                    Cols += 1;
                                }

                                selStr = "SELECT '1'," + selStrAs + "'" + WindowsIdentity.GetCurrent().Name.Replace("'", "''") + "' FROM " + excelSchemaTable;//This is for upload data and not transaction data
                                OleDbCommand oleComm;
                                oleComm = new OleDbCommand(selStr, connection);
                                DataSet oledSet;
                                oledSet = new DataSet();
                                var oledAdp = new OleDbDataAdapter(oleComm);

                                oledAdp.Fill(oledSet);

                                if (RWschedVars1.WizImpFirstLineColNames)
                                    oledSet.Tables[0].Rows.RemoveAt(0);

                                bool bulkFailed = false;
                                using (var sqlCon2 = sMainFunc.DBconnect())
                                {
                                    sqlCon2.Open();
                                    using (var updatebulk2 = new SqlBulkCopy(sqlCon2))
                                    {
                                        updatebulk2.DestinationTableName = "dbo.TempUpload";


                                        try
                                        {
                                            updatebulk2.WriteToServer(oledSet.Tables[0]);

                                        }

                                        catch (Exception ex)
                                        {

                                            string errMsg;
                                            errMsg = "sSaveAcc_ExcToDatabase_1() Access Error Bulk op: " + ex.Message;
                                            if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                                sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, errMsg);
                                            bulkFailed = true;
                                        }
                                        finally
                                        {
                                            oledSet.Dispose();
                                            oledAdp.Dispose();
                                            connection.Close();
                                            connection.Dispose();
                                        }


                                    }

                                }

                                // On success the branch ends here. The OLE DB connection was
                                // already closed in the finally above.
                                if (!bulkFailed)
                                    break;

                                // The retry clears the staging rows again, reopens the table,
                                // sends titles and copies every reader row through cDataSet1.
                                CImpCommonFunctions1.ClearTblTempUpload();
                                //con Access
                                var connection1 = new OleDbConnection();
                                excelConnString = sOleDbConnString("Microsoft.Jet.OLEDB.4.0", null);
                                connection1.ConnectionString = excelConnString;
                                connection1.Open();
                                var excelschema1 = connection1.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
                                excelSchemaTable = sQuoteOleDbName(RWschedVars1.WizImpWorksheetName);
                                string selconnString;
                                selconnString = "SELECT *  FROM " + excelSchemaTable;
                                OleDbCommand cmd2;
                                cmd2 = new OleDbCommand(selconnString, connection1);
                                OleDbDataReader dataRdr2;
                                dataRdr2 = cmd2.ExecuteReader();
                                int i = 0;
                                int j = 0;
                                // odbcLine has 21 slots indexed by source position, so the names
                                // of checked columns keep their positions and sUpdatetblColTitles
                                // closes the gaps. The source may therefore have at most 21
                                // fields. Without a header the array holds no values, and
                                // sUpdatetblColTitles writes "Column n" titles instead.
                                var odbcLine = new string[21];  //  Created New Array For ODBC Update
                                if (RWschedVars1.WizImpFirstLineColNames)
                                {
                                    for (i = 0; i < dataRdr2.FieldCount; i++)
                                    {
                                        if (RWschedVars1.WizImpChkCol[i])
                                        {
                                            odbcLine[i] = dataRdr2.GetName(i);
                                        }
                                    }

                                    CImpCommonFunctions1.sUpdatetblColTitles(odbcLine);
                                }
                                else
                                {
                                    CImpCommonFunctions1.sUpdatetblColTitles(odbcLine);
                                }

                                // Every reader row becomes a row here, with no header skip,
                                // because the column names come from the reader's schema and not
                                // from a data row. Checked columns among the first WizImpNoCols
                                // are packed as text from ds1 column 0 upward.
                                while (dataRdr2.Read())
                                {

                                    i = 0;
                                    j = 0;
                                    var nrow = ds1.Tables[0].NewRow();

                                    for (i = 0; i < RWschedVars1.WizImpNoCols; i++)
                                    {
                                        if (RWschedVars1.WizImpChkCol[i])
                                        {
                                            nrow[j] = dataRdr2[i].ToString();
                                            j += 1;
                                        }
                                    }

                                    ds1.Tables[0].Rows.Add(nrow);
                                }

                                ds1.Tables[0].AcceptChanges();
                                ds1.AcceptChanges();
                                cs.UploadData(ds1);
                                if (global::RWSchedulerService1.Properties.Settings.Default.DebLog == 1)
                                    sMainFunc.UpdateDebugLog(RWschedVars1.WizImpJobId, "sSaveAcc_ExcToDatabase_1() Access ds1(Rows,Cols)= (" + ds1.Tables[0].Rows.Count + "," + ds1.Tables[0].Columns.Count + ")");

                                connection.Close();
                                connection.Dispose();
                                break;

                            }
                    }
                   



                }



                finally
                {
                    // ds1 is disposed whichever branch ran and whether or not it threw.
                    ds1.Dispose();

                }

            }

        }


        /// <summary>
        /// Wraps an OLE DB object name in square brackets and doubles any closing bracket inside
        /// it, so "Sheet1$" becomes "[Sheet1$]" and "a]b" becomes "[a]]b]".
        /// </summary>
        private static string sQuoteOleDbName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Builds an OLE DB connection string for the import file. OleDbConnectionStringBuilder
        /// quotes values as the connection-string format requires, so a path containing semicolons
        /// stays one value. A null extendedProperties leaves that key out, which is how the Access
        /// branches call it.
        /// </summary>
        private static string sOleDbConnString(string provider, string extendedProperties)
        {
            var csb = new OleDbConnectionStringBuilder();
            csb.Provider = provider;
            csb.DataSource = RWschedVars1.WizImpFilePath1;
            if (extendedProperties != null)
                csb["Extended Properties"] = extendedProperties;
            return csb.ConnectionString;
        }

        /// <summary>
        /// Opens a connection inside a using block, which disposes it before the return, and
        /// prepares a command against TempUpload on it; the DataSet created at the start is what is
        /// returned.
        /// </summary>
        static DataSet dTempUploadStruct()
        {
            var dSdata = new DataSet();
            using (var oSC1 = sMainFunc.DBconnect())

            {
                oSC1.Open();

                var oCmd = new SqlCommand();
                oCmd.Connection = oSC1;

                oCmd.CommandText = " Select Id, Attribute01,Attribute02,Attribute03,Attribute04,Attribute05.Attribute06," + "Attribute07,Attribute08,Attribute09,Attribute10,Attribute11,Attribute12,Attribute13,Attribute14,Attribute15,Attribute16,Attribute17,Attribute17,Attribute18,Attribute19,Attribute20,LastUpdatedBy FROM TempUpload";

            }
            return dSdata;


        }
    }
}
