using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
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
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
        private readonly TestEnv env;
        private readonly WebServiceHost host;
        private readonly string baseUrl;

        public ServiceTests(TestEnv env)
        {
            this.env = env;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            host = EPagamentosWebService.OpenHost(env.SaveSettings(port, Convert.ToBase64String(Key)));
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
        /// Sends a notification encrypted as the gateway does; a wrong tag is sent when tamper is set.
        /// </summary>
        private string Notify(string transactionID, string paymentStatus, string notificationID, bool tamper = false)
        {
            string json = "{\"returnStatus\":{\"statusMsg\":\"Success\",\"statusCode\":\"000\"},\"paymentStatus\":\"" + paymentStatus +
                "\",\"paymentMethod\":\"CARD\",\"transactionID\":\"" + transactionID + "\",\"amount\":{\"currency\":\"EUR\",\"value\":12.5}," +
                "\"merchant\":{\"terminalId\":" + TestEnv.TerminalID + "},\"paymentType\":\"PURS\",\"notificationID\":\"" + notificationID + "\"}";
            byte[] iv = new byte[12];
            new Random().NextBytes(iv);
            GcmBlockCipher gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(true, new AeadParameters(new KeyParameter(Key), 128, iv));
            byte[] plain = Encoding.UTF8.GetBytes(json);
            byte[] sealedData = new byte[gcm.GetOutputSize(plain.Length)];
            gcm.DoFinal(sealedData, gcm.ProcessBytes(plain, 0, plain.Length, sealedData, 0));
            byte[] tag = new byte[16];
            Array.Copy(sealedData, sealedData.Length - 16, tag, 0, 16);
            if (tamper) tag[0] ^= 1;

            using (WebClient wc = new WebClient())
            {
                wc.Headers["Content-Type"] = "text/plain";
                wc.Headers["X-Initialization-Vector"] = Convert.ToBase64String(iv);
                wc.Headers["X-Authentication-Tag"] = Convert.ToBase64String(tag);
                return wc.UploadString(baseUrl + "sgwcallback", Convert.ToBase64String(sealedData, 0, sealedData.Length - 16));
            }
        }

        [Fact]
        public void Sgwcallback_StoresTheNotificationAndMovesTheTransaction()
        {
            env.Exec("INSERT INTO ECU4_EPagamentos_Transactions (TransactionID, LastStatus, EstadoElsif) VALUES (@p0, 'Pending', '0')", "S2-PAID");

            string ack = Notify("S2-PAID", "Success", "N-S2");

            Assert.Contains("\"notificationID\":\"N-S2\"", ack);
            Assert.Equal(1, MainMod.drint(env.Exec("SELECT count(*) FROM ECU4_EPagamentos_Requests")));
            Assert.Equal("Success", env.Exec("SELECT SIBS_PaymentStatus FROM ECU4_EPagamentos_CallbackNotifications WHERE SIBS_NotificationID=@p0", "N-S2"));
            Assert.Equal("Success", env.Exec("SELECT LastStatus FROM ECU4_EPagamentos_Transactions WHERE TransactionID=@p0", "S2-PAID"));
            Assert.Equal("1", env.Exec("SELECT EstadoElsif FROM ECU4_EPagamentos_Transactions WHERE TransactionID=@p0", "S2-PAID"));
        }
    }
}
