using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NUTSUB116.Tests
{
    /// <summary>
    /// Starts the program built beside the tests, as its users do, with N_DensoDB pointed at a
    /// database of each test's own. The tests share the log beside the program, and the program
    /// refuses a second instance, so they stay in this one class and run one at a time.
    /// </summary>
    public class NUTSUB116Tests
    {
        static readonly string PROGRAM = Path.Combine(AppContext.BaseDirectory, "NUTSUB116");
        static readonly string LOG = Path.Combine(AppContext.BaseDirectory, "NUTSUB116.log");
        const string FIXED = "||0|0|0|NAA01|2026-04-13 00:00:00|2026-04-13 00:00:00|";
        const string OLD = "|old|t.xls|1|1|5|U01|2020-01-01 00:00:00|2020-01-01 00:00:00|d";

        [Fact]
        public void RegistersNewTypesAndResetsExistingOnes()
        {
            string db = NewDb();
            using (OdbcConnection conn = Open(db))
            {
                foreach (string key in new[] { "E24", "E99" })
                {
                    Exec(conn, "INSERT INTO N2030_PRTDATASBTTBL VALUES(?,?,?,?,?,?,?,?,?,?)", key, "old", "t.xls", "1",
                        "1", 5, "U01", "2020-01-01 00:00:00", "2020-01-01 00:00:00", "d");
                }
            }

            Assert.Equal(0, Run(db));

            Assert.Equal(new[] { "71D|主治医意見書作成料請求書情報（保険者）" + FIXED }, Rows(db, "N1030_DATASBTTBL"));
            Assert.Equal(new[]
            {
                "E24|主治医意見書料エラー一覧表（保険者）" + FIXED,
                "E25|主治医意見書料請求書情報未登録エラーリスト（保険者）" + FIXED,
                "E99" + OLD
            }, Rows(db, "N2030_PRTDATASBTTBL"));
            Assert.False(File.Exists(LOG));
        }

        [Fact]
        public void FailureRollsBackAndLogsUntilASuccessfulRun()
        {
            string db = NewDb();
            using (OdbcConnection conn = Open(db))
            {
                Exec(conn, "DROP TABLE N2030_PRTDATASBTTBL");
            }

            Assert.Equal(1, Run(db));

            Assert.Matches(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2} .*no such table: N2030_PRTDATASBTTBL",
                File.ReadAllText(LOG));
            Assert.Empty(Rows(db, "N1030_DATASBTTBL"));

            Assert.Equal(0, Run(NewDb()));
            Assert.False(File.Exists(LOG));
        }

        [Fact]
        public void SecondInstanceExitsAtOnceWhileFirstRuns()
        {
            string db = NewDb();
            File.Delete(LOG);
            using (OdbcConnection hold = Open(db))
            {
                // An exclusive lock with a write keeps the first instance waiting at its first query.
                Exec(hold, "BEGIN EXCLUSIVE");
                Exec(hold, "INSERT INTO N1030_DATASBTTBL(N1030_DATASBT) VALUES(?)", "X01");
                using (Process first = Start(db))
                {
                    // Past its own double-start check once it has the database open.
                    while (!first.HasExited && !Directory.EnumerateFiles("/proc/" + first.Id + "/fd")
                        .Any(fd => new FileInfo(fd).LinkTarget == db))
                    {
                        Thread.Sleep(50);
                    }

                    Assert.Equal(1, Run(db));
                    Assert.False(first.HasExited);
                    Assert.False(File.Exists(LOG));

                    Exec(hold, "COMMIT");
                    first.WaitForExit();
                    Assert.Equal(0, first.ExitCode);
                }
            }
        }

        /// <summary>
        /// Makes a database from the shipped schema in a folder of its own, with an ODBCINI file
        /// beside it that points N_DensoDB at it through the driver the setup registered; a run
        /// waits at most ten seconds for a lock.
        /// </summary>
        static private string NewDb()
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "db", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string db = Path.Combine(dir, "N_DensoDB.db");
            File.WriteAllText(Path.Combine(dir, "odbc.ini"), "[N_DensoDB]\nDriver=JetStandIn\nTimeout=10000\nDatabase=" + db + "\n");
            string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "N_DensoDB.sql"));
            using (OdbcConnection conn = Open(db))
            {
                foreach (string sql in schema.Split(';').Where(s => s.Trim().Length > 0))
                {
                    Exec(conn, sql);
                }
            }
            return db;
        }

        static private Process Start(string db)
        {
            ProcessStartInfo psi = new ProcessStartInfo(PROGRAM);
            psi.Environment["ODBCINI"] = Path.Combine(Path.GetDirectoryName(db), "odbc.ini");
            return Process.Start(psi);
        }

        static private int Run(string db)
        {
            using (Process p = Start(db))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static private OdbcConnection Open(string db)
        {
            OdbcConnection conn = new OdbcConnection("Driver=JetStandIn;Database=" + db);
            conn.Open();
            return conn;
        }

        static private void Exec(OdbcConnection conn, string sql, params object[] values)
        {
            using (OdbcCommand cmd = new OdbcCommand(sql, conn))
            {
                foreach (object value in values)
                {
                    cmd.Parameters.AddWithValue("", value);
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each row of the table by key, its columns joined with '|' and dates as SQLite writes them.
        /// </summary>
        static private List<string> Rows(string db, string table)
        {
            List<string> rows = new List<string>();
            using (OdbcConnection conn = Open(db))
            using (OdbcCommand cmd = new OdbcCommand("SELECT * FROM " + table + " ORDER BY 1", conn))
            using (OdbcDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    object[] values = new object[dr.FieldCount];
                    dr.GetValues(values);
                    rows.Add(string.Join("|", values.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : v.ToString())));
                }
            }
            return rows;
        }
    }
}
