using System;
using System.Data;
using System.IO;
using System.Threading;
using Xunit;

namespace RWSchedulerService1.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void LogToDatabaseWritesOneErrorCutToItsColumns()
        {
            // The table is emptied first, so the row count of one checks that a single call writes
            // a single row.
            Db.Reset();
            // Both values run past their columns, 60 and 4100 characters long, so the single row
            // keeps only the first 50 and the first 4000.
            SolteDor.LogToDB.LogToDatabase(new string('s', 60), new string('t', 4100));

            DataTable log = Db.Query("SELECT LogSource, LogType, LogText, CreatedBy FROM AppLog");
            Assert.Equal(1, log.Rows.Count);
            Assert.Equal(new string('s', 50), log.Rows[0]["LogSource"]);
            Assert.Equal("Error", log.Rows[0]["LogType"]);
            Assert.Equal(new string('t', 4000), log.Rows[0]["LogText"]);
            Assert.Equal(System.Security.Principal.WindowsIdentity.GetCurrent().Name, log.Rows[0]["CreatedBy"]);
        }

        [Fact]
        public void GetHelpTopicStartsTheViewerOnTheHelpFileBesideTheApplication()
        {
            // An 'hh' of the test's own, first on PATH, writes down what it was given.
            string dir = Path.Combine(Path.GetTempPath(), "rwshh" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string asked = Path.Combine(dir, "asked.txt");
            // The script writes to a side file and renames it, so the polling loop never reads a
            // half-written argument.
            File.WriteAllText(Path.Combine(dir, "hh"), "#!/bin/sh\nprintf '%s' \"$1\" > " + asked + ".part && mv " + asked + ".part " + asked + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(dir, "hh")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                EvreDor.Globals.ThisApplicationPath = "/opt/reconciliation";
                EvreDor.Globals.GetHelpTopic("intro.htm");
                // The viewer is started without being waited on, so this polls for up to 100 × 100
                // ms = 10 s.
                for (int i = 0; i < 100 && !File.Exists(asked); i++)
                    Thread.Sleep(100);
                // Mono splits the argument string by shell rules, which take the Windows separator
                // '\' as an escape and drop it.
                Assert.Equal("/opt/reconciliationReconciliationWizardHelp.chm::/intro.htm", File.ReadAllText(asked));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
