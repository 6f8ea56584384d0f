/*
 * Declares the service's web endpoints. One is a POST that takes the encrypted callback body as a
 * raw stream, one is a GET that reports a transaction's stored payment status, and one is a GET
 * whose query string carries the IFTP callback values. Replies are JSON.
 */
using System;

using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data.SqlClient;
using System.IO;

using EPagamentosWebS;

namespace EPagamentosWebS
{
    [ServiceContract]
    public interface IEPagamentosService
    {

        /// <summary>
        /// The Stream parameter delivers the body unparsed, so sgwcallback can decrypt it before
        /// any JSON handling.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
                UriTemplate = "sgwcallback",
                ResponseFormat = WebMessageFormat.Json)]
        SGWNotificationACK sgwcallback(Stream t);

        /// <summary>
        /// Both path segments arrive as strings; terminal_id selects the database through the
        /// service configuration.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/sgwchecktransaction/{transaction_id}/{terminal_id}",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        SGWCheckTransactionRET sgwchecktransaction(string transaction_id, string terminal_id);

        //https://comunidade.ifthenpay.com/t/avisos-de-deteccao-de-pagamento-em-ws/4
        [OperationContract]
        [WebGet(UriTemplate = "/iftp_callback?chave={chave}&idpedido={idpedido}&referencia={referencia}&valor={valor}&datahorapag={datahorapag}&estado={estado}",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json
        )]
        void iftp_callback(string chave,
                             string idpedido,
                             string referencia,
                             string valor,
                             string datahorapag,
                             string estado
                             );
    }
}
