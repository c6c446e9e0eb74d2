using System;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace LACN.Tests
{
    public class CapManagerTests
    {
        private static readonly string Db = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cap.db");

        [Fact]
        public void LooksUpAndChecksPostalCodes()
        {
            var empty = new CapManager();
            Assert.Empty(empty.GetCapList("ROMA"));
            Assert.False(empty.CapIsValid("ROMA", "00118"));

            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cap.sql"));
            using (var c = new SqliteConnection("Data Source=" + Db + ";Version=3;"))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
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
                Assert.Equal(new[] { "00118", "00199" }, list.ConvertAll(x => x.Id));
                Assert.Equal("RM", list[0].Provincia);
                Assert.Single(m.GetCapList("MESTRE"));
                Assert.True(m.CapIsValid("Venezia", "30100"));
                Assert.False(m.CapIsValid("VENEZIA", "30200"));
                Assert.False(m.CapIsValid("ROMA", null));
            }
            finally
            {
                SqliteConnection.ClearAllPools();
                File.Delete(Db);
            }
        }
    }
}
