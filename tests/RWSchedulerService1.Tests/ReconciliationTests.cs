using System;
using System.Data;
using System.Linq;
using Xunit;

namespace RWSchedulerService1.Tests
{
    public class ReconciliationTests
    {
        // Configuration 5 as the wizard leaves it, and configuration 6 beside it.
        static void WizardTables()
        {
            // Configuration 6 differs from 5 only in its match type, so any OneToMany rank found
            // later came from the wrong configuration.
            Db.Exec("INSERT INTO RecWizRanks VALUES (5, 1, 1, @p0, @p1, @p2, @p1, @p2, @p3, @p3), (6, 1, 1, @p4, @p1, @p2, @p1, @p2, @p3, @p3)",
                "OneToOne", "TransactionDate", "DateNum", "Amount", "OneToMany");
            Db.Exec("INSERT INTO RecWizFilterJoin VALUES (5, 1, @p0, @p1, @p2, @p3, @p4, @p5), (6, 1, @p0, @p1, @p2, @p3, @p4, @p5)",
                "BankRef", "GLRef", "Reference", "Reference", "g.Reference = b.Reference", "b.Reference = g.Reference");
            // Only configuration 5 has non-join filters, one for each transaction table.
            Db.Exec("INSERT INTO RecWizFilterNonJoin VALUES (5, 1, @p0, @p1), (5, 1, @p2, @p3)",
                "BankTransaction", "b.Amount > 0", "GLTransaction", "g.Amount < 0");
        }

        [Fact]
        public void ADueReconciliationRefreshesTheMatchTablesOfItsOwnConfiguration()
        {
            Db.Reset();
            WizardTables();
            // A stale rank that the refresh has to replace, leaving only the wizard's OneToOne
            // rank.
            Db.Exec("INSERT INTO AutoMatchRanks (ConfigId, Rank, SubRank, MatchType) VALUES (5, 9, 1, @p0)", "ManyToMany");
            // The period runs from 40 days back to tomorrow, so it contains today.
            Db.Exec("INSERT INTO AccountingPeriod (PeriodName, StartDate, EndDate) VALUES (@p0, current_date - 40, current_date + 1)", "Now");
            // Midnight makes the job due on the first tick.
            Db.Exec("INSERT INTO Schedules (JobId, TaskType, TimeOfDay, RelativeRecPeriodEnd, RelativeRecPeriodEndNo, RelativeRecPeriodStart, " +
                    "RelativeRecPeriodStartNo, AccountingPeriodContains) VALUES (5, @p0, @p1, @p2, 1, @p3, 1, @p4)",
                "Reconciliation", "00:00:00", "Day(s)", "Month(s)", "Start");

            sMainFunc.RWRunScheduledTasks();

            Assert.Equal(new[] { "5|1|1|OneToOne" },
                Db.Query("SELECT ConfigId, Rank, SubRank, MatchType FROM AutoMatchRanks").Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
            // Configuration 6 also has a join filter, but only configuration 5's is copied.
            Assert.Equal(5, Convert.ToInt32(Db.Query("SELECT ConfigId FROM AutoMatchFilterJoin").Rows.Cast<DataRow>().Single()[0]));
            Assert.Equal(2, Db.Query("SELECT * FROM AutoMatchFilterNonJoin WHERE ConfigId = 5").Rows.Count);
            // The task is still marked busy after the run logs its error.
            Assert.Equal(true, Db.Query("SELECT IsBusy FROM ScheduledTasks").Rows[0][0]);
            // The blank template gives an empty script, which the client refuses.
            Assert.Contains(Db.Query("SELECT DebugMessage FROM SchedulerDebugLog").Rows.Cast<DataRow>(),
                r => r[0].ToString().StartsWith("RunReconciliation  Error") && r[0].ToString().Contains("CommandText"));
        }

        [Fact]
        public void ThePeriodCountsBackInDaysWeeksOrMonths()
        {
            var rec = new RecConfigurationScheduler(5, "user");
            // Unit names match whatever their case.
            Assert.Equal(DateTime.Today.AddDays(-3), rec.GetCalculatedEndDate("Day(s)", 3));
            Assert.Equal(DateTime.Today.AddDays(-14), rec.GetCalculatedEndDate("WEEK(S)", 2));
            Assert.Equal(DateTime.Today.AddMonths(-1), rec.GetCalculatedEndDate("month(s)", 1));
            // Years are not a unit, and an unknown unit gives today.
            Assert.Equal(DateTime.Today, rec.GetCalculatedEndDate("Year(s)", 1));

            var end = new DateTime(2024, 3, 31);
            Assert.Equal(new DateTime(2024, 3, 29), rec.GetCalculatedStartDate("Day(s)", 2, end));
            // Two weeks are 14 days, so 31 March less 14 days is 17 March.
            Assert.Equal(new DateTime(2024, 3, 17), rec.GetCalculatedStartDate("Week(s)", 2, end));
            // 2024 is a leap year, so one month before 31 March is clamped to 29 February.
            Assert.Equal(new DateTime(2024, 2, 29), rec.GetCalculatedStartDate("Month(s)", 1, end));
            // An empty unit gives today rather than the end date.
            Assert.Equal(DateTime.Today, rec.GetCalculatedStartDate("", 1, end));
        }

        [Fact]
        public void TheTagsTakeTheFieldNamesAndFiltersOfTheRankAndTheReconSet()
        {
            Db.Reset();
            WizardTables();
            var rec = new RecConfigurationScheduler(5, "user");
            rec.UpdateMatchTablesFromWizardTables(false);
            string template = "<<ConfigId_Rank_SubRank>>|<<bankDateFieldName>>|<<glDateNumFieldName>>|<<bankAmountFieldName>>|" +
                              "<<bankFilterJoinAssign>>|<<glJoinFieldNameAssign>>|<<bankFilterNonJoin>>|<<glFilterNonJoin>>|<<bankReconSetFilterJoin>>|\"x\"";
            string common = "5_1_1|TransactionDate|DateNum|Amount|\t\t\t\t,BankRef = b.Reference\n|\t\t\t\t\t AND g.Reference = b.BankRef\n|" +
                            "\t\t\t\t AND b.Amount > 0\n|\t\t\t\t AND g.Amount < 0\n|";

            // A recon set of 3 adds the join to BankAccount, and the template's double quotes come
            // out as single quotes.
            Assert.Equal(common + " inner join  BankAccount ba          on  ba.BankAccountNo = b.BankAccountNo             AND ba.ReconSetId = @ReconSetId|'x'",
                rec.ReplaceTemplateParams(false, template, 3, 5, 1, 1));
            // A recon set of -1 adds no join.
            Assert.Equal(common + "|'x'", rec.ReplaceTemplateParams(false, template, -1, 5, 1, 1));

            // A test run takes the wizard's filters, changed since the match tables were refreshed.
            Db.Exec("UPDATE RecWizFilterNonJoin SET FilterText = @p0 WHERE TableName = @p1", "b.Amount > 10", "BankTransaction");
            Assert.Equal(common.Replace("b.Amount > 0", "b.Amount > 10") + "|'x'", rec.ReplaceTemplateParams(true, template, -1, 5, 1, 1));
        }
    }
}
