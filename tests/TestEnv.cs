/*
 * Builds the shared test environment in a fixed order. The folder exists before the TdsServer is
 * given it, and the server runs before terminal.sql is sent through Open. The settings bytes are
 * captured before any test calls SaveSettings, so Dispose can write them back unchanged.
 */
using System;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EPagamentosWebSCom;
using SqlServerStub;
using Xunit;

namespace EPagamentosWebS.Tests
{
    /// <summary>
    /// Shared by every test: the SQL Server stand-in on a free loopback port, a terminal database
    /// made from terminal.sql, and settings pointing at it. The machine's own settings file is
    /// put back at the end.
    /// </summary>
    public class TestEnv : IDisposable
    {
        public const string Login = "epag";
        /// <summary>
        /// The semicolon is also the separator in connection strings, so Open only connects if
        /// ConnStrManual keeps it inside the password value.
        /// </summary>
        public const string Password = "Pa55;word";
        public const string TerminalID = "1001";
        public const string Database = "TERM1001";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "epag-tests-" + Guid.NewGuid().ToString("N"));
        public readonly TdsServer Sql;
        private readonly string settingsFile;
        private readonly byte[] savedSettings;

        public TestEnv()
        {
            Directory.CreateDirectory(Folder);
            // Port 0 is passed here; Server reads the port actually in use back from Sql.Port
            // after Start.
            Sql = new TdsServer(0, Folder, Login, Password);
            Sql.Start();
            settingsFile = new ServiceConfig().ConfigPath;
            // File.ReadAllBytes throws if the settings file does not exist, so the machine must
            // already have one.
            savedSettings = File.ReadAllBytes(settingsFile);
            // An empty SQLite file named after Database is made in the folder handed to Sql before
            // terminal.sql is run against that database name.
            SQLiteConnection.CreateFile(Path.Combine(Folder, Database + ".db"));
            Exec(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "terminal.sql")));
        }

        public string Server { get { return "127.0.0.1," + Sql.Port; } }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Binding to port 0 lets the system choose a port, which is read back and then
            // released so the caller can bind it.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public SqlConnection Open()
        {
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(Server, Database, Login, Password));
            conn.Open();
            return conn;
        }

        public object Exec(string sql, params object[] values)
        {
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                // Values bind by position: values[0] becomes @p0, values[1] becomes @p1.
                // ExecuteScalar returns the first column of the first row, or null when no row
                // comes back.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Saves settings with the SQL server fields, the secret and one terminal on the stand-in.
        /// </summary>
        public ServiceConfig SaveSettings(int port, string secret)
        {
            ServiceConfig cfg = new ServiceConfig();
            cfg.Server = Server;
            cfg.Login = Login;
            cfg.Password = Password;
            cfg.Database = Database;
            cfg.ServerPort = port;
            cfg.SSLCertSN = "";
            cfg.HostName = "pagamentos.example";
            cfg.Secret = secret;
            // Clearing first leaves exactly one terminal in the saved settings, whatever the file
            // held before.
            cfg.Terminais.Clear();
            cfg.Terminais.Add(new ConfigTerminal { TerminalID = TerminalID, Server = Server, Login = Login, Password = Password, Database = Database });
            cfg.SaveConfig();
            return cfg;
        }

        public void Dispose()
        {
            // The bytes are written back before the server stops, so the settings are restored
            // even if Stop throws.
            File.WriteAllBytes(settingsFile, savedSettings);
            Sql.Stop();
        }
    }

    /// <summary>
    /// xUnit creates one TestEnv for every class marked [Collection("env")] and runs those classes
    /// one after another. It disposes the TestEnv after the last of them.
    /// </summary>
    [CollectionDefinition("env")]
    public class EnvCollection : ICollectionFixture<TestEnv>
    {
    }
}
