/*
 * Hosts EPagamentosService as a Windows service. OnStart builds a ServiceConfig and passes it to
 * OpenHost, which opens a WCF WebServiceHost and keeps it in host until OnStop closes it. A failed
 * start is written to the Application event log and then rethrown. OpenHost uses https with
 * transport security when a certificate serial number is set, and plain http when it is empty.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceProcess;
using EPagamentosWebSCom;

namespace EPagamentosWebS
{
    /// <summary>
    /// The Windows service EPagamentosWebService: hosts EPagamentosService on the settings' port.
    /// </summary>
    public class EPagamentosWebService : ServiceBase
    {
        private WebServiceHost host;

        public EPagamentosWebService()
        {
            ServiceName = "EPagamentosWebService";
        }

        static void Main()
        {
            ServiceBase.Run(new EPagamentosWebService());
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                host = OpenHost(new ServiceConfig());
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, MainMod.EventLogAppKey, "EPagamentosWebService.OnStart", "", System.Diagnostics.EventLogEntryType.Error);
                // Rethrown after logging, so the service fails to start rather than run with no
                // host.
                throw;
            }
        }

        protected override void OnStop()
        {
            if (host != null)
            {
                host.Close();
            }
        }

        /// <summary>
        /// Opens EPagamentosService at http://localhost:{ServerPort}/ECallBackService/, or https
        /// when a certificate is chosen (the certificate is bound to the port by the system).
        /// </summary>
        public static WebServiceHost OpenHost(ServiceConfig cfg)
        {
            bool https = cfg.SSLCertSN.Length > 0;
            Uri address = new Uri(string.Format("{0}://localhost:{1}/ECallBackService/", https ? "https" : "http", cfg.ServerPort));
            WebServiceHost webHost = new WebServiceHost(typeof(EPagamentosService), address);
            // The empty relative address puts the endpoint at the base address itself.
            webHost.AddServiceEndpoint(typeof(IEPagamentosService),
                new WebHttpBinding(https ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None), "");
            webHost.Open();
            return webHost;
        }
    }
}
