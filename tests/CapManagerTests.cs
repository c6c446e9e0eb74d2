/*
 * Checks CapManager's postal-code lookup and validation, first before cap.db is written and then
 * against cap.db built from the cap.sql schema plus four rows. Before cap.db is written, every
 * lookup is expected to be empty and every check false. RegisterSqlite has to run before any
 * CapManager is built. The finally block deletes the file so that the next run starts without
 * data.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace LACN.Tests
{
    public class CapManagerTests
    {
        private static readonly string Db = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cap.db");

        /// <summary>
        /// The host registers the System.Data.SQLite invariant name in its config (App.config here).
        /// Under the test runner Mono does not always merge this assembly's config, so the same
        /// registration is added to the loaded system.data section when it is missing.
        /// </summary>
        private static void RegisterSqlite()
        {
            var section = (System.Data.DataSet)System.Configuration.ConfigurationManager.GetSection("system.data");
            System.Data.DataTable table = section.Tables["DbProviderFactories"];
            // Checking first keeps repeated calls from adding the provider twice. The new row
            // fills the name, description, invariant name and factory type columns in that order.
            if (table.Select("InvariantName = 'System.Data.SQLite'").Length == 0)
                table.Rows.Add("SQLite", "SQLite through Mono.Data.Sqlite", "System.Data.SQLite", typeof(SqliteFactory).AssemblyQualifiedName);
        }

        [Fact]
        public void LooksUpAndChecksPostalCodes()
        {
            RegisterSqlite();
            var empty = new CapManager();
            Assert.Empty(empty.GetCapList("ROMA"));
            Assert.False(empty.CapIsValid("ROMA", "00118"));

            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cap.sql"));
            using (var c = new SqliteConnection("Data Source=" + Db + ";Version=3;"))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    // The schema and the inserts run as one command. 00118 ROMA is inserted twice
                    // and after 00199.
                    cmd.CommandText = schema +
                        "INSERT INTO tab_cap VALUES ('00199','ROMA',NULL,'RM');" +
                        "INSERT INTO tab_cap VALUES ('00118','ROMA',NULL,'RM');" +
                        "INSERT INTO tab_cap VALUES ('00118','ROMA',NULL,'RM');" +
                        "INSERT INTO tab_cap VALUES ('30100','VENEZIA','MESTRE','VE');";
                    cmd.ExecuteNonQuery();
                }
            }
            try
            {
                var m = new CapManager();
                var list = m.GetCapList("roma");
                // Traced: "roma" matches the ROMA rows whatever the case, the two 00118 rows count
                // once, and 00118 sorts before 00199.
                Assert.Equal(new[] { "00118", "00199" }, list.ConvertAll(x => x.Id));
                Assert.Equal("RM", list[0].Provincia);
                // MESTRE appears only in the Venice row's third column, so a lookup by that name
                // is expected to find that one row.
                Assert.Single(m.GetCapList("MESTRE"));
                Assert.True(m.CapIsValid("Venezia", "30100"));
                Assert.False(m.CapIsValid("VENEZIA", "30200"));
                Assert.False(m.CapIsValid("ROMA", null));
            }
            finally
            {
                // Pooled connections are cleared first so that no open handle stops the file from
                // being deleted.
                SqliteConnection.ClearAllPools();
                File.Delete(Db);
            }
        }
    }
}
