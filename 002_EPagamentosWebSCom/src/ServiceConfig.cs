/*
 * Keeps the service's settings, plus a list of per-terminal settings, in a local SQLite file under
 * the EPagamentosWebS config directory. The constructor makes sure the file exists and runs
 * UpdateLocalDB on a short-lived connection, which creates and seeds the Configura and
 * ConfiguraTerminais tables on a fresh file. It then calls RefreshConfig to load those tables into
 * the private fields. Callers change values through the properties or the Terminais list and call
 * SaveConfig to write everything back. Each of these methods opens and closes its own connection,
 * so no connection is held between calls.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace EPagamentosWebSCom
{

    public class ServiceConfig
    {
        /// <summary>
        /// RefreshConfig replaces this with a new list, so a reference taken from Terminais before
        /// a refresh no longer reflects the stored rows.
        /// </summary>
        private List<ConfigTerminal> mListaTerminais = new List<ConfigTerminal>();
        private string mServer = "";
        private string mLogin = "";
        private string mPassword = "";
        private string mDatabase = "";
        private string mConfigPath = "";
        private string mConnectionString = "";
        /// <summary>
        /// 8900 holds only until RefreshConfig finds a Configura row; the seed row written on a
        /// fresh file sets 443.
        /// </summary>
        private int mServerPort = 8900;
        /// <summary>
        /// Set to true only once RefreshConfig has read a Configura row; on a fresh file whose
        /// seeding succeeded, that row exists, so it is true after construction.
        /// </summary>
        private bool mPassaConfig = false;
        /// <summary>
        /// These public fields also back the properties below, so a write through either the field
        /// or the property reaches the same value.
        /// </summary>
        public string mJalridorURL = "";
        public string mSSLCertSN = "";
        public string mHostName = "";
        public string mSecret = "";

        /// <summary>
        /// Returns the live list, not a copy, so adding or removing terminals here changes what
        /// SaveConfig writes.
        /// </summary>
        public List<ConfigTerminal> Terminais { get { return mListaTerminais; } }
        public int ServerPort { get { return mServerPort; } set { mServerPort = value; } }
        public bool PassaConfig { get { return mPassaConfig; } }

        public string ConfigPath { get { return mConfigPath; } }
        public string ConnectionString { get { return mConnectionString; } }

        public string Server { get { return mServer; } set { mServer = value; } }
        public string Login { get { return mLogin; } set { mLogin = value; } }
        public string Password { get { return mPassword; } set { mPassword = value; } }
        public string Database { get { return mDatabase; } set { mDatabase = value; } }
        public string JalridorURL { get { return mJalridorURL; } set { mJalridorURL = value; } }
        public string SSLCertSN { get { return mSSLCertSN; } set { mSSLCertSN = value; } }
        public string HostName { get { return mHostName; } set { mHostName = value; } }

        public string Secret { get { return mSecret; } set { mSecret = value; } }

        /// <summary>
        /// Returns only the directory; the constructor appends the database file name.
        /// </summary>
        public string GetConfigDir()
        {
            return MainMod.getConfigPath("EPagamentosWebS");
        }


        public ServiceConfig()
        {
            mConfigPath = GetConfigDir();
            // The name is joined with a literal backslash, e.g. a directory C:\cfg gives
            // C:\cfg\EPagamentosWebS.db.
            mConfigPath = string.Format("{0}\\EPagamentosWebS.db", mConfigPath);
            SQLiteConnection sqLiteConn;

            // A failure to create the file is ignored here; the following Open is the first step
            // whose failure is rethrown.
            try
            {
                if (!File.Exists(mConfigPath))
                {
                    SQLiteConnection.CreateFile(mConfigPath);
                }
            }
            catch (System.Exception)
            {
            }

            mConnectionString = MainMod.getSQLiteConnectionstr(mConfigPath);

            sqLiteConn = new SQLiteConnection(mConnectionString);
            try
            {
                sqLiteConn.Open();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

            // UpdateLocalDB must run before RefreshConfig, whose selects need both tables; any
            // exception it lets out is discarded here.
            try
            {
                UpdateLocalDB(sqLiteConn);
            }
            catch
            {
            }
            // The schema connection is closed here, before RefreshConfig opens its own.
            sqLiteConn.Close();
            sqLiteConn.Dispose();

            try
            {
                RefreshConfig();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Writes the in-memory settings back as one Configura row and then a full replacement of
        /// ConfiguraTerminais; exceptions propagate after finally closes the connection.
        /// </summary>
        public void SaveConfig()
        {
            SQLiteConnection sqLiteConn;

            sqLiteConn = new SQLiteConnection(mConnectionString);

            try
            {
                sqLiteConn.Open();
                SQLiteCommand sqlComm = new SQLiteCommand();
                sqlComm.Connection = sqLiteConn;

                sqlComm.CommandText = "Select Count(NumRegisto) as Contagem from Configura";
                // Chooses between insert and update: a count of 0 means nothing has been saved
                // yet, otherwise the existing rows are overwritten.
                int rowCount = MainMod.drint(sqlComm.ExecuteScalar());

                System.Text.StringBuilder sqlsb = new System.Text.StringBuilder();

                if (rowCount == 0)
                {

                    sqlsb.AppendLine("Insert Into Configura (");
                    sqlsb.AppendLine("Server, Login, Password, Database, ServerPort, JalridorURL, SSLCertSN, HostName, Secret");
                    sqlsb.AppendLine(") values (");
                    sqlsb.AppendLine("@Server, @Login, @Password, @Database, @ServerPort, @JalridorURL, @SSLCertSN, @HostName, @Secret");
                    sqlsb.AppendLine(")");
                }
                else
                {
                    // The update has no WHERE clause, so every Configura row receives the same
                    // values; RefreshConfig reads only the first row.
                    sqlsb.AppendLine("Update Configura Set ");
                    sqlsb.AppendLine(" Server = @Server ");
                    sqlsb.AppendLine(", Login = @Login ");
                    sqlsb.AppendLine(", Password = @Password ");
                    sqlsb.AppendLine(", Database = @Database ");
                    sqlsb.AppendLine(", ServerPort = @ServerPort ");
                    sqlsb.AppendLine(", JalridorURL = @JalridorURL ");
                    sqlsb.AppendLine(", SSLCertSN = @SSLCertSN ");
                    sqlsb.AppendLine(", HostName = @HostName ");
                    sqlsb.AppendLine(", Secret = @Secret ");
                }

                // Both branches use the same nine parameter names, so one set of Add calls serves
                // either statement.
                sqlComm.CommandText = sqlsb.ToString();
                sqlComm.Parameters.Add("@Server", DbType.String).Value = mServer;
                sqlComm.Parameters.Add("@Login", DbType.String).Value = mLogin;
                // The password is stored through BlowfishEncrypt with MainMod.benc, and
                // RefreshConfig reads it back through BlowfishDecrypt with the same MainMod.benc
                // argument, so the two must change together.
                sqlComm.Parameters.Add("@Password", DbType.String).Value = MainMod.BlowfishEncrypt(mPassword, MainMod.benc);
                sqlComm.Parameters.Add("@Database", DbType.String).Value = mDatabase;
                sqlComm.Parameters.Add("@ServerPort", DbType.Int32).Value = mServerPort;
                sqlComm.Parameters.Add("@JalridorURL", DbType.String).Value = mJalridorURL;
                sqlComm.Parameters.Add("@SSLCertSN", DbType.String).Value = mSSLCertSN;
                sqlComm.Parameters.Add("@HostName", DbType.String).Value = mHostName;
                sqlComm.Parameters.Add("@Secret", DbType.String).Value = mSecret;

                sqlComm.ExecuteNonQuery();
                // guardar os terminais
                sqlComm.CommandText = "Delete from ConfiguraTerminais";
                // All terminal rows are deleted and then rewritten from mListaTerminais; each
                // statement runs on its own, so an exception partway leaves only the rows inserted
                // before it.
                sqlComm.ExecuteNonQuery();
                foreach (ConfigTerminal ct in mListaTerminais)
                {
                    sqlComm.CommandText = "INSERT INTO ConfiguraTerminais (TerminalID,Server,Login,Password,Database) VALUES (@TerminalID,@Server,@Login,@Password,@Database)";
                    // On the first pass, Clear drops the nine Configura parameters still attached
                    // from above; on later passes it drops the previous terminal's parameters.
                    sqlComm.Parameters.Clear();
                    sqlComm.Parameters.Add("@Server", DbType.String).Value = ct.Server;
                    sqlComm.Parameters.Add("@Login", DbType.String).Value = ct.Login;
                    sqlComm.Parameters.Add("@Password", DbType.String).Value = MainMod.BlowfishEncrypt(ct.Password, MainMod.benc);
                    sqlComm.Parameters.Add("@Database", DbType.String).Value = ct.Database;
                    sqlComm.Parameters.Add("@TerminalID", DbType.String).Value = ct.TerminalID;
                    sqlComm.ExecuteNonQuery();
                }


                sqlComm.Dispose();

            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                sqLiteConn.Close();
                sqLiteConn.Dispose();
            }

        }



        /// <summary>
        /// Reloads the fields from the database and overwrites any unsaved changes; if Configura
        /// has no row, the scalar fields keep their current values and PassaConfig stays false.
        /// </summary>
        public void RefreshConfig()
        {
            mPassaConfig = false;

            SQLiteConnection sqLiteConn;
            SQLiteDataReader dr = null;
            sqLiteConn = new SQLiteConnection(mConnectionString);
            try
            {
                sqLiteConn.Open();

                SQLiteCommand sqlComm = new SQLiteCommand();
                sqlComm.Connection = sqLiteConn;
                sqlComm.CommandText = "Select * from Configura";
                dr = sqlComm.ExecuteReader();
                // Only the first Configura row is read, which matches SaveConfig keeping one row
                // or updating all rows alike.
                if (dr.Read())
                {
                    mPassaConfig = true;
                    // NULL columns, such as Server in the seeded row, come back as an empty string
                    // through DBNull.ToString().
                    mServer = dr["Server"].ToString();
                    mLogin = dr["Login"].ToString();
                    // A blank stored password is not decrypted, so mPassword keeps whatever value
                    // it held before this refresh.
                    if (dr["Password"].ToString().Trim().Length > 0)
                    {
                        mPassword = MainMod.BlowfishDecrypt(dr["Password"].ToString(), MainMod.benc);
                    }
                    mDatabase = dr["Database"].ToString();
                    mServerPort = MainMod.drint(dr["ServerPort"]);
                    mJalridorURL = dr["JalridorURL"].ToString();
                    mSSLCertSN = dr["SSLCertSN"].ToString();
                    mHostName = dr["HostName"].ToString();
                    mSecret = dr["Secret"].ToString();
                }
                dr.Close();

                sqlComm.CommandText = "Select * from ConfiguraTerminais ";
                dr = sqlComm.ExecuteReader();
                // A fresh list is built rather than the old one being cleared, so the previous
                // list object is left untouched.
                mListaTerminais = new List<ConfigTerminal>();
                while (dr.Read())
                {
                    ConfigTerminal ct = new ConfigTerminal();
                    ct.TerminalID = dr["TerminalID"].ToString();
                    ct.Server = dr["Server"].ToString();
                    ct.Login = dr["Login"].ToString();
                    // Blank terminal passwords are skipped here too, which leaves the
                    // ConfigTerminal default in place.
                    if (dr["Password"].ToString().Trim().Length > 0)
                    {
                        ct.Password = MainMod.BlowfishDecrypt(dr["Password"].ToString(), MainMod.benc);
                    }
                    ct.Database = dr["Database"].ToString();
                    mListaTerminais.Add(ct);
                }
                dr.Close();
                dr.Dispose();

                // Makes a non-blank URL end in a slash, e.g. "abc" becomes "abc/", while "abc/"
                // and a blank value stay as they are.
                if (mJalridorURL.Trim().Length > 0)
                {
                    if (!mJalridorURL.EndsWith("/"))
                    {
                        // JalridorURL returns mJalridorURL, so this appends to the value just
                        // checked.
                        mJalridorURL = string.Format("{0}/", JalridorURL);
                    }
                }

                sqlComm.Dispose();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                // On the error path dr may still be open; on success it was already closed above.
                if (dr != null) dr.Close();
                sqLiteConn.Close();
                sqLiteConn.Dispose();
            }
        }

        /// <summary>
        /// Creates both tables on the connection the constructor opened and seeds Configura. On an
        /// existing file the first Create Table throws and the catch swallows it, which skips the
        /// seed insert and the second table. Because all steps share one try, a failure at any step
        /// silently skips the rest.
        /// </summary>
        private void UpdateLocalDB(
    SQLiteConnection sqLiteConn)
        {




            SQLiteCommand sqlComm = new SQLiteCommand();
            sqlComm.Connection = sqLiteConn;


            try
            {
                // table Configura
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("Create Table Configura (");
                // NumRegisto is the column SaveConfig counts to decide between insert and update.
                sb.AppendLine("NumRegisto integer primary key autoincrement");
                sb.AppendLine(", Server text null");
                sb.AppendLine(", Login text null COLLATE NOCASE");
                sb.AppendLine(", Password text null COLLATE NOCASE");
                sb.AppendLine(", Database text null COLLATE NOCASE");
                sb.AppendLine(", ServerPort  integer null");
                sb.AppendLine(", JalridorURL text null COLLATE NOCASE");
                sb.AppendLine(", SSLCertSN text null COLLATE NOCASE");
                sb.AppendLine(", HostName text null COLLATE NOCASE");
                sb.AppendLine(", Secret text null COLLATE NOCASE");
                sb.AppendLine(")");

                sqlComm.CommandText = sb.ToString();
                sqlComm.ExecuteNonQuery();

                // Seeds the single Configura row with a default JalridorURL, port 443 and no
                // server or credentials; RunSqliteCommand discards its own errors.
                RunSqliteCommand(sqLiteConn, "insert into Configura (JalridorURL,ServerPort) VALUES ('https://www.jalridor.pt/downloads/',443) ");

                // table ConfiguraTerminais
                sb = new System.Text.StringBuilder();
                sb.AppendLine("Create Table ConfiguraTerminais (");
                sb.AppendLine("NumRegisto integer primary key autoincrement");
                sb.AppendLine(", TerminalID text null");
                sb.AppendLine(", Server text null COLLATE NOCASE");
                sb.AppendLine(", Login text null COLLATE NOCASE");
                sb.AppendLine(", Password text null COLLATE NOCASE");
                sb.AppendLine(", Database text null COLLATE NOCASE");
                sb.AppendLine(")");

                sqlComm.CommandText = sb.ToString();
                sqlComm.ExecuteNonQuery();

            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Runs one non-query on the given open connection and discards any exception, so callers
        /// cannot tell whether it succeeded.
        /// </summary>
        private void RunSqliteCommand(SQLiteConnection conn, string command)
        {

            try
            {
                SQLiteCommand sqlComm = new SQLiteCommand();
                sqlComm.Connection = conn;
                sqlComm.CommandText = command;
                sqlComm.ExecuteNonQuery();
                sqlComm.Dispose();
            }
            catch (System.Exception)
            {
            }


        }

    }


}
