using System;
using System.Data;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace RWSchedulerService1.Tests
{
    public class ImportTests
    {
        // A folder with a dot in its name, as a file's folder may have.
        static string WriteFile(string name, string text)
        {
            // A new folder for each call, so every test's file sits alone under it.
            string dir = Path.Combine(Path.GetTempPath(), "rws.import" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        static string[] Rows(string sql)
        {
            // Only dates are normalised to yyyy-MM-dd. Other values go through ToString in the
            // current culture.
            return Db.Query(sql).Rows.Cast<DataRow>()
                .Select(r => string.Join("|", r.ItemArray.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd") : v.ToString())))
                .ToArray();
        }

        // A delimited bank file with a header row, as configuration 42 (the task's id is 1), scheduled now;
        // the configuration's optional columns are left empty.
        static string ScheduleBankCsv(string text)
        {
            Db.Reset();
            // With null text no file is written and the configuration's path is empty. The name
            // ends in upper-case .CSV against the pattern *.csv, and its rows are still expected
            // to import.
            string path = text == null ? "" : WriteFile("bank.CSV", "Date,Description,Amount\n" + text);
            Db.Exec("INSERT INTO WizImpConfig (Id, ConfigName, WizImpFilePath1, WizImpFileExt, WizImpBsDataImport, WizImpNoCols, " +
                    "WizImprComma, WizImpFirstLineColNames, WizImpdelChar, WizImpSelAllCols, WizImprVerBar, WizImpEditCellCol) " +
                    "VALUES (42, @p0, @p1, @p2, true, 3, true, true, @p3, NULL, NULL, NULL)",
                "Bank csv", path, "*.csv", ",");
            // The amount column is marked CR, and the expected amounts keep their sign (100.50
            // stays 100.50).
            Db.Exec("INSERT INTO WizImpMappings (ConfigId, TableName, ColOrdinalNo, ImpFileColTitles, ColType, ImpToMapped, DB_CR) VALUES " +
                    "(42, @p0, 0, @p1, @p1, @p2, NULL), (42, @p0, 1, @p3, @p4, @p3, NULL), (42, @p0, 2, @p5, @p5, @p5, @p6)",
                "BankTransaction", "Date", "TransactionDate", "Description", "Text", "Amount", "CR");
            Db.Exec("INSERT INTO Schedules (JobId, TaskType, TimeOfDay) VALUES (42, @p0, @p1)", "Import", "00:00:00");
            return path;
        }

        // Whether this process still holds the file open.
        static bool IsOpen(string path)
        {
            // Lists this process's open descriptors under /proc, so the check only works where
            // /proc exists, as on Linux.
            var ls = new System.Diagnostics.ProcessStartInfo("ls", "-l /proc/" + System.Diagnostics.Process.GetCurrentProcess().Id + "/fd")
                { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = System.Diagnostics.Process.Start(ls))
                return p.StandardOutput.ReadToEnd().Contains(path);
        }

        // A fixed-width ledger file as configuration 43, its description ending at the given offset
        // and its amount 8 further on.
        static void ScheduleLedgerFixed(string text, int descriptionEnd, bool glFlag)
        {
            Db.Reset();
            Db.Exec("INSERT INTO WizImpConfig (Id, ConfigName, WizImpFilePath1, WizImpFileExt, WizImpGlDataImport, WizImpNoCols, " +
                    "WizImprFixed) VALUES (43, @p0, @p1, @p2, @p3, 4, true)", "GL fixed", WriteFile("gl.txt", text), "*.txt", glFlag);
            // PLine is each column's end offset: 6 after "ACC1  ", 14 after the date,
            // descriptionEnd after the description and 8 more for the amount. The amount is marked
            // DB, and the expected amounts come out negative (1000.00 as -1000.00).
            Db.Exec("INSERT INTO WizImpMappings (ConfigId, TableName, ColOrdinalNo, PLine, ColType, ImpToMapped, DB_CR) VALUES " +
                    "(43, @p0, 0, 6, @p1, @p2, NULL), (43, @p0, 1, 14, @p3, @p4, NULL), (43, @p0, 2, @p8, @p1, @p5, NULL), (43, @p0, 3, @p9, @p6, @p6, @p7)",
                "GLTransaction", "Text", "GLAccountNo", "Date", "TransactionDate", "Description", "Amount", "DB", descriptionEnd, descriptionEnd + 8);
            Db.Exec("INSERT INTO Schedules (JobId, TaskType, TimeOfDay) VALUES (43, @p0, @p1)", "Import", "00:00:00");
        }

        static string[] Ledger()
        {
            return Rows("SELECT GLAccountNo, TransactionDate, Description, Amount FROM GLTransaction ORDER BY Id");
        }

        [Fact]
        public void ADelimitedFileLandsInBankTransactionAndItsBadRowInSchedImpError()
        {
            string path = ScheduleBankCsv("2024-01-31,Deposit,100.50\nnot a date,Broken,5\n2024-02-01,Fee,7.25\n");

            sMainFunc.RWRunScheduledTasks();

            Assert.False(IsOpen(path));
            Assert.Equal(new[] { "2024-01-31|Deposit|100.50|42", "2024-02-01|Fee|7.25|42" },
                Rows("SELECT TransactionDate, Description, Amount, ImpWizConfigId FROM BankTransaction ORDER BY Id"));
            Assert.Equal(new[] { "42|not a date" },
                Rows("SELECT e.ImpWizConfigId, t.Attribute01 FROM SchedImpError e JOIN TempUpload t ON t.Id = e.TempUploadId"));
            Assert.Equal(new[] { "Date", "Description", "Amount" }, Rows("SELECT Title FROM TempUploadColumnTitles WHERE Title IS NOT NULL ORDER BY ColumnNo"));
        }

        [Fact]
        public void DatesAreReadWithTheCulturesShortDatePattern()
        {
            ScheduleBankCsv("31/01/2024,Deposit,100.50\n");
            // 31/01/2024 reads as a date only with a day-first pattern, so en-GB is set. It is
            // restored in finally so later tests on this thread keep their culture.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                sMainFunc.RWRunScheduledTasks();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal(new[] { "2024-01-31|Deposit" }, Rows("SELECT TransactionDate, Description FROM BankTransaction"));
        }

        [Fact]
        public void AConfigurationWithoutItsFileOrItsMappingsImportsNothingAndTheTaskIsDone()
        {
            ScheduleBankCsv(null);

            sMainFunc.RWRunScheduledTasks();

            Assert.Empty(Rows("SELECT * FROM TempUpload"));
            Assert.Contains("Load Configuration Return Value: -1; ConfigId = 42", Rows("SELECT DebugMessage FROM SchedulerDebugLog"));
            Assert.Equal(new[] { "True" }, Rows("SELECT IsBusy FROM ScheduledTasks"));

            ScheduleBankCsv("2024-01-31,Deposit,100.50\n");
            Db.Exec("DELETE FROM WizImpMappings");

            sMainFunc.RWRunScheduledTasks();

            Assert.Empty(Rows("SELECT * FROM BankTransaction"));
            Assert.Contains("Load Configuration Return Value: -10; ConfigId = 42", Rows("SELECT DebugMessage FROM SchedulerDebugLog"));
        }

        [Fact]
        public void AFixedWidthFileImportedTwiceInOneRunGivesTheSameRows()
        {
            ScheduleLedgerFixed("ACC1  20240131Rent      1000.00\nACC2  20240201Salary     250.50\n", 24, true);
            // A second due schedule for configuration 43, one second after the first.
            Db.Exec("INSERT INTO Schedules (JobId, TaskType, TimeOfDay) VALUES (43, @p0, @p1)", "Import", "00:00:01");

            sMainFunc.RWRunScheduledTasks();
            sMainFunc.RWRunScheduledTasks();

            string[] once = { "ACC1|2024-01-31|Rent|-1000.00", "ACC2|2024-02-01|Salary|-250.50" };
            Assert.Equal(once.Concat(once), Ledger());
        }

        [Fact]
        public void AFixedWidthLineOf950CharactersOrMoreEndingBeforeTheLastColumnIsPadded()
        {
            // With descriptionEnd 1000 the amount ends at 1008. The first line is exactly 1008
            // characters, the second 1006, short of the last column's end.
            ScheduleLedgerFixed("ACC1  20240131" + "Rent".PadRight(986) + " 1000.00\nACC2  20240201" + "Salary".PadRight(986) + "250.50\n", 1000, true);

            sMainFunc.RWRunScheduledTasks();

            Assert.Equal(new[] { "ACC1|2024-01-31|Rent|-1000.00", "ACC2|2024-02-01|Salary|-250.50" }, Ledger());
        }

        [Fact]
        public void AConfigurationWithNeitherBankNorLedgerSetImportsIntoGLTransaction()
        {
            ScheduleLedgerFixed("ACC1  20240131Rent      1000.00\n", 24, false);

            sMainFunc.RWRunScheduledTasks();

            Assert.Equal(new[] { "ACC1|2024-01-31|Rent|-1000.00" }, Ledger());
        }

        [Fact]
        public void ARowTheStagingTableRejectsLeavesNoRowOfTheFileImported()
        {
            // The second description is longer than TempUpload's columns take: the bulk copy fails,
            // and so does the row-by-row upload after it, at its second row.
            ScheduleLedgerFixed("ACC1  20240131" + "Rent".PadRight(4500) + " 1000.00\nACC2  20240201" + new string('x', 4500) + "  250.50\n", 4514, true);

            sMainFunc.RWRunScheduledTasks();

            Assert.Empty(Rows("SELECT * FROM TempUpload"));
            Assert.Empty(Ledger());
        }
    }
}
