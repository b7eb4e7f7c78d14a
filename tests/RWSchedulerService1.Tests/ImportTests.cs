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
        // A folder without a dot in its path, since the import takes the extension from the first dot.
        static string WriteFile(string name, string text)
        {
            string dir = Path.Combine(Path.GetTempPath(), "rwsimport" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        static string[] Rows(string sql)
        {
            return Db.Query(sql).Rows.Cast<DataRow>()
                .Select(r => string.Join("|", r.ItemArray.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd") : v.ToString())))
                .ToArray();
        }

        // A delimited bank file with a header row, as configuration 42 (the task's id is 1), scheduled now.
        static void ScheduleBankCsv(string text)
        {
            Db.Reset();
            Db.Exec("INSERT INTO WizImpConfig (Id, ConfigName, WizImpFilePath1, WizImpFileExt, WizImpBsDataImport, WizImpNoCols, " +
                    "WizImprComma, WizImpFirstLineColNames, WizImpdelChar) VALUES (42, @p0, @p1, @p2, true, 3, true, true, @p3)",
                "Bank csv", text == null ? "" : WriteFile("bank.csv", "Date,Description,Amount\n" + text), "*.csv", ",");
            Db.Exec("INSERT INTO WizImpMappings (ConfigId, TableName, ColOrdinalNo, ImpFileColTitles, ColType, ImpToMapped, DB_CR) VALUES " +
                    "(42, @p0, 0, @p1, @p1, @p2, NULL), (42, @p0, 1, @p3, @p4, @p3, NULL), (42, @p0, 2, @p5, @p5, @p5, @p6)",
                "BankTransaction", "Date", "TransactionDate", "Description", "Text", "Amount", "CR");
            Db.Exec("INSERT INTO Schedules (JobId, TaskType, TimeOfDay) VALUES (42, @p0, @p1)", "Import", "00:00:00");
        }

        [Fact]
        public void ADelimitedFileLandsInBankTransactionAndItsBadRowInSchedImpError()
        {
            ScheduleBankCsv("2024-01-31,Deposit,100.50\nnot a date,Broken,5\n2024-02-01,Fee,7.25\n");

            sMainFunc.RWRunScheduledTasks();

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
        public void AConfigurationWithoutItsFileImportsNothingAndTheTaskIsDone()
        {
            ScheduleBankCsv(null);

            sMainFunc.RWRunScheduledTasks();

            Assert.Empty(Rows("SELECT * FROM TempUpload"));
            Assert.Contains("Load Configuration Return Value: -1; ConfigId = 42", Rows("SELECT DebugMessage FROM SchedulerDebugLog"));
            Assert.Equal(new[] { "True" }, Rows("SELECT IsBusy FROM ScheduledTasks"));
        }

        [Fact]
        public void AFixedWidthFileImportedTwiceInOneRunGivesTheSameRows()
        {
            Db.Reset();
            string path = WriteFile("gl.txt", "ACC1  20240131Rent      1000.00\nACC2  20240201Salary     250.50\n");
            Db.Exec("INSERT INTO WizImpConfig (Id, ConfigName, WizImpFilePath1, WizImpFileExt, WizImpGlDataImport, WizImpNoCols, " +
                    "WizImprFixed) VALUES (43, @p0, @p1, @p2, true, 4, true)", "GL fixed", path, "*.txt");
            Db.Exec("INSERT INTO WizImpMappings (ConfigId, TableName, ColOrdinalNo, PLine, ColType, ImpToMapped, DB_CR) VALUES " +
                    "(43, @p0, 0, 6, @p1, @p2, NULL), (43, @p0, 1, 14, @p3, @p4, NULL), (43, @p0, 2, 24, @p1, @p5, NULL), (43, @p0, 3, 32, @p6, @p6, @p7)",
                "GLTransaction", "Text", "GLAccountNo", "Date", "TransactionDate", "Description", "Amount", "DB");
            Db.Exec("INSERT INTO Schedules (JobId, TaskType, TimeOfDay) VALUES (43, @p0, @p1), (43, @p0, @p2)", "Import", "00:00:00", "00:00:01");

            sMainFunc.RWRunScheduledTasks();
            sMainFunc.RWRunScheduledTasks();

            string[] once = { "ACC1|2024-01-31|Rent|-1000.00", "ACC2|2024-02-01|Salary|-250.50" };
            Assert.Equal(once.Concat(once), Rows("SELECT GLAccountNo, TransactionDate, Description, Amount FROM GLTransaction ORDER BY Id"));
        }
    }
}
