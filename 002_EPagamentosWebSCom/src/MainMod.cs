/*
 * Numbers from columns or text pass through _drdouble, which drint then truncates to int.
 * Passwords round-trip as Base64 through BlowfishEncrypt and BlowfishDecrypt, and both calls need
 * the same key string. CreateTable, AddField and CreateIndex share RunSchema, which passes over
 * SQL Server's "already exists" error, so a schema can be laid down again over one that already
 * has those objects; other SQL errors reach the caller. WriteEventLog never throws, so it can run
 * inside catch blocks.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace EPagamentosWebSCom
{
    /// <summary>
    /// Shared helpers of the service and the settings window: conversions, connection strings,
    /// the config folder, password encryption, the event log and the terminal database schema.
    /// </summary>
    public static class MainMod
    {
        /// <summary>
        /// Key string for the terminal passwords that frmTerminalIDIns encrypts; text encrypted
        /// with it decrypts only with the same string.
        /// </summary>
        public const string benc = "EPagamentosWebS";
        public const string EventLogAppKey = "EPagamentosWebS";
        public const string SCMExitFileName = "EPagamentosWebSSCM.exit";

        public static string ConnStrManual(string server, string database, string login, string password)
        {
            // The builder quotes values as needed, so a password holding ';' or '=' stays one
            // value.
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
            sb.DataSource = server;
            sb.InitialCatalog = database;
            sb.UserID = login;
            sb.Password = password;
            return sb.ConnectionString;
        }

        public static int drint(object value)
        {
            // The cast drops the fraction toward zero: "2,9" gives 2.9 and then 2, and -2.9 gives
            // -2.
            return (int)_drdouble(value);
        }

        /// <summary>
        /// Reads a number from a column or a text; the decimal separator may be a point or a comma.
        /// </summary>
        public static double _drdouble(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            if (value is string)
            {
                double d;
                // The comma becomes a point before an invariant-culture parse, so "1,5" gives 1.5;
                // text that does not parse, such as "" or "1.234,56", leaves d at 0.
                double.TryParse(((string)value).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                return d;
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public static string getConfigPath(string appName)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName);
            Directory.CreateDirectory(path);
            return path;
        }

        public static string getSQLiteConnectionstr(string path)
        {
            return string.Format("Data Source={0}", path);
        }

        public static string BlowfishEncrypt(string text, string key)
        {
            return Convert.ToBase64String(Blowfish(true, Encoding.UTF8.GetBytes(text), key));
        }

        public static string BlowfishDecrypt(string text, string key)
        {
            // A wrong key, or text not made by BlowfishEncrypt, usually fails the padding check
            // and throws; Base64 that does not parse throws FormatException.
            return Encoding.UTF8.GetString(Blowfish(false, Convert.FromBase64String(text), key));
        }

        private static byte[] Blowfish(bool encrypt, byte[] data, string key)
        {
            // Blowfish on 8-byte blocks with PKCS#7 padding and no IV, keyed by the key string's
            // UTF-8 bytes; "abc" is padded with five bytes of 5 to one block, which becomes 12
            // Base64 characters.
            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new BlowfishEngine(), new Pkcs7Padding());
            cipher.Init(encrypt, new KeyParameter(Encoding.UTF8.GetBytes(key)));
            return cipher.DoFinal(data);
        }

        public static void WriteEventLog(Exception ex, string appKey, string where, string info, EventLogEntryType type)
        {
            try
            {
                // Creating a source needs administrator rights; a failure here or in WriteEntry is
                // swallowed, so logging never throws into the caller.
                if (!EventLog.SourceExists(appKey))
                {
                    EventLog.CreateEventSource(appKey, "Application");
                }
                EventLog.WriteEntry(appKey, string.Format("{0}: {1}\r\n{2}", where, info, ex), type);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// "1" when the gateway's status means paid (SIBS "Success", IfThenPay "PAGO"), else "0".
        /// </summary>
        public static string Converte_LastStatus2ELSIF(string status)
        {
            // Null counts as empty; trimming and upper-casing make " pago " give "1", while any
            // other text, such as "Pending", gives "0".
            string s = (status ?? "").Trim().ToUpperInvariant();
            return s == "SUCCESS" || s == "PAGO" ? "1" : "0";
        }

        public static void CreateTable(SqlConnection conn, string table, bool ignoreExisting)
        {
            // The new table has only the NumRegisto identity key, and AddField adds the other
            // columns. Passing 0 instead of 2714 lets an existing table raise its error.
            RunSchema(conn, string.Format("CREATE TABLE [{0}] (NumRegisto int identity(1,1) not null primary key)", table), ignoreExisting ? 2714 : 0);
        }

        public static void AddField(SqlConnection conn, string table, string field, string typeDef, bool ignoreExisting)
        {
            RunSchema(conn, string.Format("ALTER TABLE [{0}] ADD [{1}] {2}", table, field, typeDef), ignoreExisting ? 2705 : 0);
        }

        public static void CreateIndex(SqlConnection conn, string index, string table, string columns, bool unique)
        {
            // Error 1913 is passed over whether or not ignoring was asked, so an existing index of
            // the same name is kept even if its columns differ.
            RunSchema(conn, string.Format("CREATE {0}INDEX [{1}] ON [{2}] ({3})", unique ? "UNIQUE " : "", index, table, columns), 1913);
        }

        /// <summary>
        /// Runs a schema statement; SQL Server's "already exists" error (existsError) leaves the
        /// object as it is.
        /// </summary>
        private static void RunSchema(SqlConnection conn, string sql, int existsError)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex) when (ex.Number == existsError)
            {
            }
        }

        /// <summary>
        /// The certificates of a store as an eCombo.Lista: the empty key (no certificate) first,
        /// then one entry per certificate, keyed by serial number and shown by subject.
        /// </summary>
        public static string getListaCertificados(StoreName storeName, StoreLocation storeLocation)
        {
            StringBuilder sb = new StringBuilder(eCombo.Entry("", "(sem certificado)"));
            X509Store store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    // eCombo splits entries at '|' and each entry at its first ';', so a ';' in a
                    // subject stays in the shown text.
                    sb.Append(eCombo.Entry(cert.SerialNumber, cert.Subject));
                }
            }
            finally
            {
                store.Close();
            }
            return sb.ToString();
        }
    }
}
