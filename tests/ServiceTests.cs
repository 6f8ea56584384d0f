/*
 * Runs the callback web service in process against the shared test database and drives it over
 * HTTP. Each test gets a new host on a free port, opened from settings holding a base64 AES key;
 * Notify encrypts a gateway notification with AES-GCM under that key and posts it to sgwcallback,
 * while Get calls the GET endpoints. The tests then read the transaction, request and notification
 * tables through env.Exec to check what the service stored and which status it set, including that
 * a bad tag or a wrong anti-phishing key leaves the transaction Pending.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel.Web;
using System.Text;
using EPagamentosWebSCom;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace EPagamentosWebS.Tests
{
    [Collection("env")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// These are 32 ASCII bytes, so AES runs with a 256-bit key; the service gets the same
        /// bytes as the base64 secret in the constructor.
        /// </summary>
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
        private readonly TestEnv env;
        private readonly WebServiceHost host;
        private readonly string baseUrl;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test opens its own host on a fresh
        /// port and Dispose closes it.
        /// </summary>
        public ServiceTests(TestEnv env)
        {
            this.env = env;
            int port = TestEnv.FreePort();
            host = EPagamentosWebService.OpenHost(env.SaveSettings(port, Convert.ToBase64String(Key)));
            // Every call appends its operation to this URL.
            baseUrl = string.Format("http://localhost:{0}/ECallBackService/", port);
        }

        public void Dispose()
        {
            host.Close();
        }

        private string Get(string path)
        {
            using (WebClient wc = new WebClient())
            {
                return wc.DownloadString(baseUrl + path);
            }
        }

        /// <summary>
        /// The HTTP status a call answers with.
        /// </summary>
        private static HttpStatusCode StatusOf(Action call)
        {
            try
            {
                call();
                return HttpStatusCode.OK;
            }
            catch (WebException ex)
            {
                // WebClient throws WebException for an error status, so the status is read from
                // the response attached to it; a call that returns counts as OK.
                return ((HttpWebResponse)ex.Response).StatusCode;
            }
        }

        /// <summary>
        /// Sends a notification encrypted as the gateway does; a wrong tag is sent when tamper is set.
        /// </summary>
        private string Notify(string transactionID, string paymentStatus, string notificationID, out string body, bool tamper = false)
        {
            // The JSON carries the transaction, payment status and notification ID that the tests
            // look up later, with a fixed amount of 12.5 EUR and the test terminal.
            string json = "{\"returnStatus\":{\"statusMsg\":\"Success\",\"statusCode\":\"000\"},\"paymentStatus\":\"" + paymentStatus +
                "\",\"paymentMethod\":\"CARD\",\"transactionID\":\"" + transactionID + "\",\"amount\":{\"currency\":\"EUR\",\"value\":12.5}," +
                "\"merchant\":{\"terminalId\":" + TestEnv.TerminalID + "},\"paymentType\":\"PURS\",\"notificationID\":\"" + notificationID + "\"}";
            // A random 12-byte IV per call, sent base64 in the X-Initialization-Vector header.
            byte[] iv = new byte[12];
            new Random().NextBytes(iv);
            GcmBlockCipher gcm = new GcmBlockCipher(new AesEngine());
            // GCM with a 128-bit tag; DoFinal appends the 16-byte tag to the ciphertext in
            // sealedData.
            gcm.Init(true, new AeadParameters(new KeyParameter(Key), 128, iv));
            byte[] plain = Encoding.UTF8.GetBytes(json);
            byte[] sealedData = new byte[gcm.GetOutputSize(plain.Length)];
            gcm.DoFinal(sealedData, gcm.ProcessBytes(plain, 0, plain.Length, sealedData, 0));
            byte[] tag = new byte[16];
            // The tag is cut off the end and sent in its own header, so the body carries only the
            // ciphertext.
            Array.Copy(sealedData, sealedData.Length - 16, tag, 0, 16);
            // Flipping one bit of the tag leaves the ciphertext intact, so only the authentication
            // check can reject the message.
            if (tamper) tag[0] ^= 1;

            using (WebClient wc = new WebClient())
            {
                wc.Headers["Content-Type"] = "text/plain";
                wc.Headers["X-Initialization-Vector"] = Convert.ToBase64String(iv);
                wc.Headers["X-Authentication-Tag"] = Convert.ToBase64String(tag);
                // body is set before the upload, so the caller has it even when the upload throws,
                // which the tampered case relies on.
                body = Convert.ToBase64String(sealedData, 0, sealedData.Length - 16);
                return wc.UploadString(baseUrl + "sgwcallback", body);
            }
        }

        [Fact]
        public void Sgwcallback_StoresTheNotificationAndMovesTheTransaction_AndAWrongTagNothing()
        {
            // The transaction starts as Pending with flag "0" so the test can see the callback
            // move it.
            env.Exec("INSERT INTO ECU4_EPagamentos_Transactions (TransactionID, LastStatus, EstadoElsif) VALUES (@p0, 'Pending', '0')", "CALLBACK-PAID");

            string tamperedBody = null;
            // A bad tag must give a 500 and leave the transaction Pending.
            Assert.Equal(HttpStatusCode.InternalServerError, StatusOf(() => Notify("CALLBACK-PAID", "Success", "N-TAMPERED", out tamperedBody, tamper: true)));
            Assert.Equal("Pending", env.Exec("SELECT LastStatus FROM ECU4_EPagamentos_Transactions WHERE TransactionID=@p0", "CALLBACK-PAID"));

            string body;
            string ack = Notify("CALLBACK-PAID", "Success", "N-CALLBACK", out body);

            Assert.Contains("\"notificationID\":\"N-CALLBACK\"", ack);
            // Exactly one stored request has the accepted body; none has the tampered one, and no
            // row keeps a SIBS_secret value.
            Assert.Equal(1, MainMod.drint(env.Exec("SELECT count(*) FROM ECU4_EPagamentos_Requests WHERE SIBS_body=@p0", body)));
            Assert.Equal(0, MainMod.drint(env.Exec("SELECT count(*) FROM ECU4_EPagamentos_Requests WHERE SIBS_body=@p0", tamperedBody)));
            Assert.Equal(0, MainMod.drint(env.Exec("SELECT count(*) FROM ECU4_EPagamentos_Requests WHERE SIBS_secret IS NOT NULL")));
            Assert.Equal(0, MainMod.drint(env.Exec("SELECT count(*) FROM ECU4_EPagamentos_CallbackNotifications WHERE SIBS_NotificationID='N-TAMPERED'")));
            // The notification is stored with its payment status, and the transaction takes it as
            // LastStatus, with EstadoElsif "1" as Converte_LastStatus2ELSIF gives for "Success".
            Assert.Equal("Success", env.Exec("SELECT SIBS_PaymentStatus FROM ECU4_EPagamentos_CallbackNotifications WHERE SIBS_NotificationID='N-CALLBACK'"));
            Assert.Equal("Success", env.Exec("SELECT LastStatus FROM ECU4_EPagamentos_Transactions WHERE TransactionID=@p0", "CALLBACK-PAID"));
            Assert.Equal("1", env.Exec("SELECT EstadoElsif FROM ECU4_EPagamentos_Transactions WHERE TransactionID=@p0", "CALLBACK-PAID"));
        }

        [Fact]
        public void Sgwchecktransaction_AnswersPagoForAPaidTransactionOnly()
        {
            env.Exec("INSERT INTO ECU4_EPagamentos_Transactions (TransactionID, LastStatus, EstadoElsif) VALUES (@p0, 'Pending', '0')", "CHECK-PAID");
            string body;
            // A Pending notification comes first, so the check must answer from the later Success
            // one.
            Notify("CHECK-PAID", "Pending", "N-CHECK-PENDING", out body);
            Notify("CHECK-PAID", "Success", "N-CHECK", out body);

            string paid = Get("sgwchecktransaction/CHECK-PAID/" + TestEnv.TerminalID);
            string unknown = Get("sgwchecktransaction/CHECK-UNKNOWN/" + TestEnv.TerminalID);

            Assert.Contains("\"pago\":true", paid);
            // valor comes from the 12.5 amount in the notification; a transaction never inserted
            // answers pago false.
            Assert.Contains("\"valor\":12.5", paid);
            Assert.Contains("\"pago\":false", unknown);
        }

        /// <summary>
        /// A matching key pays; a wrong key and a missing configuration row both give 500 and leave
        /// the transaction Pending.
        /// </summary>
        [Theory]
        [InlineData("KEY-IFTP", "KEY-IFTP", HttpStatusCode.OK, "PAGO", "1")]
        [InlineData("KEY-IFTP", "WRONG-KEY", HttpStatusCode.InternalServerError, "Pending", "0")]
        [InlineData(null, "", HttpStatusCode.InternalServerError, "Pending", "0")]
        public void IftpCallback_StoresAndMarksPaidOnlyWithTheAntiPhishingKey(string storedKey, string chave, HttpStatusCode status, string lastStatus, string estadoElsif)
        {
            // The ID includes chave so each case gets its own row, just "IFTP-" for the empty one.
            string transactionID = "IFTP-" + chave;
            // ActDBNotificationTerminal runs on its own connection, closed by the using, before
            // the configuration rows are reset.
            using (System.Data.SqlClient.SqlConnection conn = env.Open()) EPagamentosService.ActDBNotificationTerminal(conn);
            env.Exec("DELETE FROM ECU4_EPagamentos_Configura");
            // With storedKey null no configuration row exists at all.
            if (storedKey != null) env.Exec("INSERT INTO ECU4_EPagamentos_Configura (ChaveAntiFishing_IFTP) VALUES (@p0)", storedKey);
            env.Exec("INSERT INTO ECU4_EPagamentos_Transactions (TransactionID, LastStatus, EstadoElsif) VALUES (@p0, 'Pending', '0')", transactionID);

            // The reply comes when the work is done, with its outcome; the second call waits for its own work.
            for (int i = 0; i < 2; i++)
                Assert.Equal(status, StatusOf(() => Get(string.Format("iftp_callback?chave={0}&idpedido={1}&referencia=123456789&valor=12,50&datahorapag=13-12-2026 10:00:00&estado=PAGO", chave, transactionID))));
            Assert.Equal(lastStatus, env.Exec("SELECT LastStatus FROM ECU4_EPagamentos_Transactions WHERE TransactionID=@p0", transactionID));
            Assert.Equal(estadoElsif, env.Exec("SELECT EstadoElsif FROM ECU4_EPagamentos_Transactions WHERE TransactionID=@p0", transactionID));
            object valor = env.Exec("SELECT IFTP_Valor FROM ECU4_EPagamentos_CallbackNotifications WHERE IFTP_TransactionID=@p0", transactionID);
            // The paid case must have stored valor "12,50" as 12.5; otherwise 0 is expected.
            Assert.Equal(estadoElsif == "1" ? 12.5 : 0, MainMod._drdouble(valor));
        }
    }
}
