/*
 * Exercises the shared helpers of MainMod and ServiceConfig against the shared TestEnv fixture:
 * saving and reloading settings with their terminal list, lenient number conversion, mapping a
 * payment status to the paid flag, a Blowfish round trip, and the schema helpers run on a real SQL
 * Server connection from env.Open.
 */
using System.Data.SqlClient;
using System.Linq;
using EPagamentosWebSCom;
using Xunit;

namespace EPagamentosWebS.Tests
{
    /// <summary>
    /// The "env" collection gives this class the same TestEnv instance as ServiceTests, and xUnit
    /// runs the classes of one collection one after another, so both can share one database.
    /// </summary>
    [Collection("env")]
    public class CommonTests
    {
        private readonly TestEnv env;

        public CommonTests(TestEnv env)
        {
            this.env = env;
        }

        [Fact]
        public void ServiceConfig_SavesAndReloadsTheSettingsAndTerminals()
        {
            // SaveSettings stores the port and secret and returns the config object; the extra
            // terminal added next is only persisted by the SaveConfig call below.
            ServiceConfig cfg = env.SaveSettings(8123, "c2VjcmV0");
            cfg.Terminais.Add(new ConfigTerminal { TerminalID = "3003", Server = "db3", Login = "sa", Password = "", Database = "TERM3003" });
            cfg.SaveConfig();

            // A fresh ServiceConfig reads the saved settings back, so every value asserted here
            // has gone through storage.
            ServiceConfig loaded = new ServiceConfig();
            Assert.True(loaded.PassaConfig);
            Assert.Equal(new object[] { env.Server, TestEnv.Login, TestEnv.Password, TestEnv.Database, 8123, "pagamentos.example", "c2VjcmV0" },
                new object[] { loaded.Server, loaded.Login, loaded.Password, loaded.Database, loaded.ServerPort, loaded.HostName, loaded.Secret });
            // Joining ID and password checks both fields of each terminal at once, in saved order;
            // the added terminal has an empty password, so it shows up as just "3003".
            Assert.Equal(new[] { TestEnv.TerminalID + TestEnv.Password, "3003" }, loaded.Terminais.Select(t => t.TerminalID + t.Password));
        }

        [Fact]
        public void Conversions_TakeNullNumbersAndTextInAnyCulture()
        {
            // drint turns null, DBNull and non-numeric text into 0 instead of throwing, and
            // accepts decimal, long and numeric text.
            Assert.Equal(0, MainMod.drint(null));
            Assert.Equal(0, MainMod.drint(System.DBNull.Value));
            Assert.Equal(8900, MainMod.drint(8900m));
            Assert.Equal(7, MainMod.drint(7L));
            Assert.Equal(443, MainMod.drint("443"));
            Assert.Equal(0, MainMod.drint("abc"));
            // The thread culture is switched to pt-PT, where the comma is the decimal separator,
            // and restored in finally so later tests on this thread keep their own culture.
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-PT");
                // Under that culture _drdouble must read both "12,50" and "12.50" as 12.5.
                Assert.Equal(12.5, MainMod._drdouble("12,50"));
                Assert.Equal(12.5, MainMod._drdouble("12.50"));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal(12.5, MainMod._drdouble(12.5m));
        }

        [Fact]
        public void LastStatus_IsPaidOnlyForSuccessOrPago()
        {
            // Only "Success" and lower-case "pago" map to "1"; any other status, null included,
            // maps to "0".
            Assert.Equal("1", MainMod.Converte_LastStatus2ELSIF("Success"));
            Assert.Equal("1", MainMod.Converte_LastStatus2ELSIF("pago"));
            Assert.Equal("0", MainMod.Converte_LastStatus2ELSIF("Declined"));
            Assert.Equal("0", MainMod.Converte_LastStatus2ELSIF(null));
        }

        [Fact]
        public void Blowfish_RoundTripsAndHidesTheText()
        {
            // The text holds non-ASCII characters, so the round trip covers more than plain ASCII;
            // benc is the key used both ways.
            string secret = MainMod.BlowfishEncrypt("Pa55word ção", MainMod.benc);
            Assert.DoesNotContain("Pa55word", secret);
            Assert.Equal("Pa55word ção", MainMod.BlowfishDecrypt(secret, MainMod.benc));
            // Empty text must come back as empty text.
            Assert.Equal("", MainMod.BlowfishDecrypt(MainMod.BlowfishEncrypt("", MainMod.benc), MainMod.benc));
        }

        [Fact]
        public void SchemaHelpers_LeaveExistingObjects_UnlessAskedNotTo()
        {
            using (SqlConnection conn = env.Open())
            {
                // Each helper runs twice; with the flag true the second pass must leave the
                // existing table and column alone instead of failing.
                for (int i = 0; i < 2; i++)
                {
                    MainMod.CreateTable(conn, "Schema_Test", true);
                    MainMod.AddField(conn, "Schema_Test", "Valor", "money null", true);
                    MainMod.CreateIndex(conn, "Schema_Test_IDX1", "Schema_Test", "Valor", false);
                }
                new SqlCommand("INSERT INTO Schema_Test (Valor) VALUES (1.25)", conn).ExecuteNonQuery();
                // The insert shows the Valor column exists, and a max NumRegisto of 1 shows
                // CreateTable adds that column and numbers the first row 1.
                Assert.Equal(1, MainMod.drint(new SqlCommand("SELECT max(NumRegisto) FROM Schema_Test", conn).ExecuteScalar()));
                // With the flag false the helpers issue the statement anyway, so the server
                // rejects the existing table and column and the SqlException numbers are checked.
                Assert.Equal(2714, Assert.Throws<SqlException>(() => MainMod.CreateTable(conn, "Schema_Test", false)).Number);
                Assert.Equal(2705, Assert.Throws<SqlException>(() => MainMod.AddField(conn, "Schema_Test", "Valor", "money null", false)).Number);
            }
        }
    }
}
