/*
 * Receives payment notifications from two providers through WCF web endpoints and records them in
 * per-terminal SQL Server databases. The encrypted JSON callback (sgwcallback) is decrypted and
 * its raw request is logged through SaveRequest. SaveNotification then stores the notification,
 * inserting a row and updating the transaction's status inside one SQL transaction. The
 * query-string callback (iftp_callback) hands its values to cGetConnectionString_IFTP, a
 * BackgroundWorker that tries each configured terminal database until one holds the transaction
 * and a matching key, while the request thread waits on m_worker_done. sgwchecktransaction reads
 * the stored callback rows back to report whether a transaction was paid, and each database path
 * first calls ActDBNotificationTerminal to create the tables, columns and indexes it uses.
 */
using System;
using System.Web.UI;
using System.ComponentModel;

using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;



using System.Web.Configuration;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.IO;


using System.Web;
using EPagamentosWebSCom;


namespace EPagamentosWebS
{
    //=============================================================================
    public class cGetConnectionString_IFTP : BackgroundWorker
    {
        /// <summary>
        /// Callback values as received; iftp_callback turns nulls into empty strings before
        /// constructing this worker, so none of these fields is null.
        /// </summary>
        string m_transactionID = "";
        string m_chave = "";
        string m_referencia = "";
        string m_valor = "";
        string m_datahora_pagamento = "";
        string m_estado = "";



        /// <summary>
        /// Argument order differs from iftp_callback's parameter order: the transaction ID comes
        /// first, then the key. The payment date/time is stored but OnDoWork never writes it to the
        /// database.
        /// </summary>
        public cGetConnectionString_IFTP(string transactionID, string chave, string referencia, string valor, string datahorapagamento, string estado)
        {
            m_transactionID = transactionID;
            m_chave = chave;
            m_referencia = referencia;
            m_valor = valor;
            m_datahora_pagamento = datahorapagamento;
            m_estado = estado;
        } 

        //----------------------------------------------------------
        protected override void OnDoWork(DoWorkEventArgs e)
        {
           // Stays false unless some terminal accepts the callback; it becomes e.Result, which
           // Cs_RunWorkerCompleted maps to HTTP 200 or 500.
           Boolean ret = false;
 
           base.OnDoWork(e);
           string m_ChaveAntiFishing = "";

           // obter configuração de ligação dos possíveis servidores:
           var cfg = new ServiceConfig();
           // Terminals are tried in configuration order. A connection or SQL error on one terminal
           // is logged by the catch below and the loop moves on to the next. With no terminals
           // configured, or none matching, the result stays false.
           foreach (var terminal in cfg.Terminais)
           {
               if (terminal != null)
               {
                   SqlConnection conn = new SqlConnection();

                    conn.ConnectionString = MainMod.ConnStrManual(terminal.Server, terminal.Database, terminal.Login, terminal.Password);

                   try
                   {
                       conn.Open();

                        Boolean existe_registo = false;
                        SqlCommand cmd = new SqlCommand();
                        cmd.Connection = conn;

                        // Only whether a row exists matters: Read() tells that, and the NumRegisto
                        // value itself is never used.
                        cmd.CommandText = "Select top 1 NumRegisto from ECU4_EPagamentos_Transactions Where TransactionID=@transactionid ";
                        cmd.Parameters.Add("@transactionID", SqlDbType.VarChar, 50).Value = m_transactionID;



                        SqlDataReader drt = cmd.ExecuteReader();
                        existe_registo = drt.Read();                    
                        drt.Close();

                        // Clears the transaction ID parameter so the same command object can run
                        // the key query, which takes no parameters.
                        cmd.Parameters.Clear();
                        // Reset for each terminal so a key read from an earlier database is never
                        // compared against this one.
                        m_ChaveAntiFishing = "";
                        cmd.CommandText = "Select ChaveAntiFishing_IFTP from ECU4_EPagamentos_Configura ";
                        // A failure reading the key is swallowed, leaving the key empty so this
                        // terminal is rejected instead of aborting the whole loop.
                        try
                        {
                            drt = cmd.ExecuteReader();
                            // Only the first row of the configuration table is read.
                            if (drt.Read())
                            {
                                m_ChaveAntiFishing = drt["ChaveAntiFishing_IFTP"].ToString();
                            }
                            drt.Close();
                        }
                        catch (Exception) { }

                        // Three conditions must all hold: the transaction exists in this database,
                        // the stored key is non-empty, and the received key equals it exactly
                        // (case-sensitive). For example, if both keys are empty the Length check
                        // fails, so an empty key never matches.
                        if (existe_registo && m_ChaveAntiFishing.Length > 0 && m_ChaveAntiFishing.Equals(m_chave))
                       {
                            // Makes sure the notification table and its IFTP columns exist before
                            // the insert below.
                            EPagamentosService.ActDBNotificationTerminal(conn);
                            cmd.CommandText = "INSERT INTO [ECU4_EPagamentos_CallbackNotifications] (Provider, IFTP_Data,IFTP_Status,IFTP_TransactionID,IFTP_Valor,IFTP_Reference,IFTP_Chave) VALUES (@Provider, @IFTP_Data,@IFTP_Status,@IFTP_TransactionID,@IFTP_Valor,@IFTP_Reference,@IFTP_Chave)";

                            // Provider 2 marks rows from this callback, while sgwcallback saves
                            // its rows with Provider 1. Both sources share the table and its
                            // indexes.
                            cmd.Parameters.Add("@Provider", SqlDbType.SmallInt).Value = 2;
                            // Records the server's local time of receipt, not the payment time
                            // sent in the request.
                            cmd.Parameters.Add("@IFTP_Data", SqlDbType.DateTime).Value = DateTime.Now;
                            cmd.Parameters.Add("@IFTP_Status", SqlDbType.VarChar, 10).Value = m_estado;
                            cmd.Parameters.Add("@IFTP_TransactionID", SqlDbType.VarChar, 50).Value = m_transactionID;
                            // valor arrives as text and goes through MainMod._drdouble before
                            // being stored in the money column.
                            cmd.Parameters.Add("@IFTP_Valor", SqlDbType.Money).Value = MainMod._drdouble(m_valor);
                            cmd.Parameters.Add("@IFTP_Reference", SqlDbType.VarChar, 20).Value = m_referencia;
                            cmd.Parameters.Add("@IFTP_Chave", SqlDbType.Text).Value = m_chave;

                            cmd.ExecuteNonQuery();

                            // Unlike UpdateLastStatus, this update has no guard on the current
                            // status and runs outside any SQL transaction. If it fails, the
                            // inserted notification row stays, the catch logs the error and the
                            // loop tries the next terminal.
                            cmd.CommandText = "Update ECU4_EPagamentos_Transactions set LastStatus=@laststatus, EstadoElsif=@estadoelsif Where TransactionID=@transactionid ";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@laststatus", SqlDbType.VarChar, 20).Value = m_estado;
                            // EstadoElsif is derived from the status text by
                            // MainMod.Converte_LastStatus2ELSIF; the parameter allows a single
                            // character.
                            cmd.Parameters.Add("@estadoelsif", SqlDbType.VarChar, 1).Value = MainMod.Converte_LastStatus2ELSIF(m_estado);
                            cmd.Parameters.Add("@transactionid", SqlDbType.VarChar, 50).Value = m_transactionID;
                            cmd.ExecuteNonQuery();
                                
                           ret = true;
                          
                           // Stops at the first terminal that accepted the callback, so a
                           // transaction ID present in several databases is recorded in only one
                           // of them.
                           break;
                       }
                      
                   }
                   catch (Exception ex)
                   {
                       MainMod.WriteEventLog(ex, MainMod.EventLogAppKey,
                               "EPagamentosService.cGetConnectionString_IFTP",
                                string.Format("Transaction ID {0}", m_transactionID), EventLogEntryType.Error);
                   }
                   finally
                   {
                       // Runs for every terminal, including the one left through break, so each
                       // connection opened in the loop is closed and disposed.
                       if (conn.State == ConnectionState.Open)
                       {
                           conn.Close();
                       }
                       conn.Dispose();
                   }
               }
           }
           // Set even when nothing matched; Cs_RunWorkerCompleted casts this value to Boolean.
           e.Result = ret;
           
        }

        //----------------------------------------------------------
        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            base.OnRunWorkerCompleted(e);

            
        }

    }

    //-------------------------------------------------
    // devolver o estado atual de uma dada transação:
    //-------------------------------------------------
    [DataContract]
    public class SGWCheckTransactionRET
    {
        /// <summary>
        /// statusCode holds either a code read from a stored notification row or an HttpStatusCode
        /// name such as "OK" or "InternalServerError".
        /// </summary>
        [DataMember(Name = "statusCode")]
        public string statusCode { get; set; }

        [DataMember(Name = "statusMsg")]
        public string statusMsg { get; set; }

        [DataMember(Name = "valor")]
        public double valor { get; set; }

        [DataMember(Name = "pago")]
        public bool pago { get; set; }
    }

    //-------------------------------------------------
    // Resposta dada ao callback recebido na transação
    //-------------------------------------------------
    [DataContract]
    public class SGWNotificationACK
    {
        /// <summary>
        /// Order fixes the JSON field order of the reply as statusCode, statusMsg, notificationID.
        /// </summary>
        [DataMember(Name = "statusCode", Order=0)]
        public string statusCode { get; set; }

        [DataMember(Name = "statusMsg", Order = 1)]
        public string statusMsg { get; set; }

        [DataMember(Name = "notificationID", Order = 2)]
        public string notificationID { get; set; }           
    }

    /// <summary>
    /// These nested types mirror the callback JSON; each DataMember Name is the JSON key that the
    /// deserializer in sgwcallback matches.
    /// </summary>
    [DataContract]
    public class ReturnStatus  //returnStatus
    {
        [DataMember(Name = "statusMsg")]
        public string statusMsg { get; set; }

        [DataMember(Name = "statusCode")]
        public string statusCode { get; set; }
    }

    [DataContract]
    public class Amount // amount
    {
        [DataMember(Name = "currency")]
        public string currency { get; set; }

        [DataMember(Name = "value")]
        public double value { get; set; }
    }

    [DataContract]
    public class Merchant // merchant
    {
        [DataMember(Name = "terminalId")]
        public int terminalId { get; set; }
    }

    /// <summary>
    /// Shape of the decrypted callback body. SaveRequest and SaveNotification read merchant,
    /// returnStatus and amount without null checks, so a body missing any of them ends in the 500
    /// reply.
    /// </summary>
    [DataContract]
    public class SGWNotification
    {
        [DataMember(Name = "returnStatus")]
        public ReturnStatus returnStatus { get; set; }

        [DataMember(Name = "paymentStatus")]
        public string paymentStatus { get; set; }

        [DataMember(Name = "paymentMethod")]
        public string paymentMethod { get; set; }

        [DataMember(Name = "transactionID")]
        public string transactionID { get; set; }

        [DataMember(Name = "amount")]
        public Amount amount { get; set; }  

        [DataMember(Name = "merchant")]
        public Merchant merchant { get; set; }

        [DataMember(Name = "paymentType")]
        public string paymentType { get; set; }

        [DataMember(Name = "notificationID")]
        public string notificationID { get; set; }            
    }

    /// <summary>
    /// PerCall gives each request a new instance, so m_web_operation_ctx and m_worker_done serve a
    /// single iftp_callback call.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class EPagamentosService : IEPagamentosService
    {
        /// <summary>
        /// Captured on the request thread so Cs_RunWorkerCompleted, raised once the worker
        /// finishes, can set the status code on this request's response.
        /// </summary>
        WebOperationContext m_web_operation_ctx;
        /// <summary>
        /// Starts unsignaled; Cs_RunWorkerCompleted sets it and iftp_callback waits on it.
        /// </summary>
        System.Threading.ManualResetEvent m_worker_done = new System.Threading.ManualResetEvent(false);

        //----------------------------------------------------------------------------------------------
        // chamada dada pela IFTHENPAY após envio do e-mail (tb pode se activada na página do terminal)  
        public void iftp_callback(string chave,
                             string idpedido,
                             string referencia,
                             string valor,
                             string datahorapag,
                             string estado
                             )
        {
            // Has to be read here, before RunWorkerAsync, while this request's context is the
            // current one.
            m_web_operation_ctx = WebOperationContext.Current;
            // Missing query parameters become empty strings, so the worker's key comparison and
            // SQL parameters never receive null.
            chave = chave == null ? "" : chave;
            idpedido = idpedido == null ? "" : idpedido;
            referencia = referencia == null ? "" : referencia;
            valor = valor == null ? "" : valor;
            datahorapag = datahorapag == null ? "" : datahorapag;
            estado = estado == null ? "" : estado; 

            // idpedido is passed as the transaction ID and is matched against TransactionID in
            // each terminal database.
            cGetConnectionString_IFTP background_worker = new cGetConnectionString_IFTP(idpedido,chave, referencia, valor, datahorapag, estado);
                background_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                       this.Cs_RunWorkerCompleted
                   );

                // Blocks until the completion handler has set the status code; the void operation
                // then returns with that code and no body.
                background_worker.RunWorkerAsync();
                m_worker_done.WaitOne();
        }

        //----------------------------------------------------------
        private void Cs_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
             // e.Result is the Boolean set at the end of OnDoWork: true gives HTTP 200, false
             // gives 500.
             Boolean success = (Boolean)e.Result;

             if (success)
             {
                 m_web_operation_ctx.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.OK;
             }
             else
             {
                 m_web_operation_ctx.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
             }
             // Releases the request thread waiting in iftp_callback, and must come after the
             // status code has been set.
             m_worker_done.Set();

        }

        //--------------------------------------------------
        // checar status da transaçao
        //--------------------------------------------------
        public SGWCheckTransactionRET sgwchecktransaction(string transaction_id,
                                                          string terminal_id)
        {
            // The reply starts as HTTP 200 with statusCode "OK" and pago false, which is exactly
            // what the caller gets when no callback row exists for the transaction.
            System.Net.HttpStatusCode error_code = System.Net.HttpStatusCode.OK;
            SGWCheckTransactionRET ret = new SGWCheckTransactionRET();
            WebOperationContext.Current.OutgoingResponse.StatusCode = error_code;
            ret.statusCode = error_code.ToString();
            ret.statusMsg = "";
            ret.pago = false;

            SqlConnection conn = new SqlConnection();
            // An unknown terminal_id yields an empty connection string, so conn.Open fails and the
            // catch answers with 500.
            conn.ConnectionString = GetTerminalConnString(terminal_id);

            try
            {
                conn.Open();
                // Creates the notification table and its columns if they are absent, so the select
                // works even on a database that has never received a callback.
                ActDBNotificationTerminal(conn);

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                // Filters on SIBS_TransactionID only. Provider 2 rows leave that column null, so
                // they are never matched.
                cmd.CommandText = "Select" +
                                  "  SIBS_PaymentStatus,SIBS_ReturnStatusCode, SIBS_AmountValue " +
                                  "from  ECU4_EPagamentos_CallbackNotifications " +
                                  "WHERE SIBS_TransactionID=@trans_id ";
                cmd.Parameters.AddWithValue("@trans_id", transaction_id);

                SqlDataReader dr = cmd.ExecuteReader();
                // Reads rows until one shows a payment. statusMsg and statusCode end up taken from
                // the paid row, or from the last row read if none is paid. Example: rows
                // ("000","PENDING") then ("000","Success"), read in that order, stop on the second
                // with pago true and valor set.
                while (!ret.pago && dr.Read())
                {
                    string paymentStatus = dr["SIBS_PaymentStatus"].ToString();
                    string paymentStatusCode = dr["SIBS_ReturnStatusCode"].ToString();
                    double amountValue = MainMod._drdouble(dr["SIBS_AmountValue"]);

                    ret.statusMsg = paymentStatus;
                    ret.statusCode = paymentStatusCode;

                    if (paymentStatusCode.Equals("000"))
                    {
                        // The status text is compared case-insensitively through ToUpper, while
                        // the code must equal "000" exactly.
                        if (paymentStatus.ToUpper().Equals("SUCCESS"))
                        {
                            ret.pago = true;
                            ret.valor = amountValue;

                        }
                    }
               

                }
                dr.Close();

                                
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, MainMod.EventLogAppKey,
                        "SIBSGatewayService.sgwchecktransaction", "sgwchecktransaction",EventLogEntryType.Error);
                // Any failure overrides the reply with HTTP 500, statusCode "InternalServerError"
                // and the exception message; pago keeps whatever the loop had already set.
                error_code = System.Net.HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.StatusCode = error_code;
                ret.statusCode = error_code.ToString();
                ret.statusMsg = ex.Message;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }

            return ret;
        }


        //----------------------------------------------------------------------------------------------
        // chamada dada pelo BP da SIBS para informar sobre algum movimento
        public SGWNotificationACK sgwcallback(Stream t)
        {
            var cfg = new ServiceConfig();
            OperationContext operationContext = OperationContext.Current;
            MessageProperties messageProperties = operationContext.IncomingMessageProperties;
            RemoteEndpointMessageProperty endpointProperty = messageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

            // The caller's remote address, kept only so SaveRequest can store it with the raw
            // request.
            string ip = endpointProperty.Address;

            // One configured secret decrypts callbacks for every terminal. It is passed to
            // SaveRequest, but SaveRequest does not store it.
            string secret = cfg.Secret; //Get Secret from the service configuration

            // Header values are used as sent; a missing header gives null, which is passed on to
            // DecryptWithGCM.
            string nonce = WebOperationContext.Current.IncomingRequest.Headers["X-Initialization-Vector"];  //Get X-Initialization-Vector
            string tag = WebOperationContext.Current.IncomingRequest.Headers["X-Authentication-Tag"];  //Get X-Authentication-Tag

            string bodyEncrypted = "";
            string datacallback = "";

            SGWNotificationACK ret = new SGWNotificationACK();

            try
            {
                using (StreamReader reader = new StreamReader(t, System.Text.Encoding.UTF8)) // Stream t -> Data from the Body
                {
                    // The whole body is read as UTF-8 text and handed to DecryptWithGCM as the
                    // encrypted payload, together with the tag and nonce taken from the headers.
                    bodyEncrypted = reader.ReadToEnd();

                    datacallback = AesGcm256.DecryptWithGCM(bodyEncrypted,
                                                           tag,//DecryptgWithGCM: The Authentication Tag (HEADER)
                                                           secret, //DecryptgWithGCM: The secret (CONFIG)
                                                           nonce);//DecryptgWithGCM: X-Initialization-Vector (HEADER)

                    // NUL characters are removed from the decrypted text before the JSON is
                    // parsed.
                    datacallback = datacallback.Replace("\0", "");//Remove Special char

                    //Deserializing the JSON that came on the callback
                    DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(SGWNotification));
                    MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(datacallback));
                    // Unknown JSON keys are ignored and missing ones leave properties at their
                    // defaults, so a null nested object only fails later, in SaveRequest or
                    // SaveNotification.
                    SGWNotification not = (SGWNotification)deserializer.ReadObject(ms);
                    
                    if (not != null)
                    {
                        // The raw encrypted request is saved first. Its bool result is ignored, so
                        // a failed save does not stop the notification from being processed.
                        SaveRequest(not, ip,
                                    secret,
                                    nonce,
                                    tag,
                                    bodyEncrypted);                      
                        ret.notificationID = not.notificationID;
                    }
                    else
                    {
                        throw new Exception("SGWNotification deserialization failed(null)");
                    }

                    // SaveNotification rethrows on failure, so a failed insert or status update
                    // ends in the 500 branch even though notificationID has already been set.
                    SaveNotification(1,not); //Processar here 

                }
            }
            catch (Exception ex)
            {
                // Every failure, from decryption through the database writes, is logged and
                // answered with HTTP 500 and statusCode "500".
                MainMod.WriteEventLog(ex, MainMod.EventLogAppKey,
                        "sgwcallback", "sgwcallback", EventLogEntryType.Error);
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                ret.statusCode = "500";
                ret.statusMsg = ex.Message;
                return ret;
            }

            WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.OK;
            
            ret.statusCode = "200";
            ret.statusMsg = "Success";
            
            return ret;

        }


        //----------------------------
        private bool SaveRequest(SGWNotification not,
                                 string ip, 
                                 string secret,
                                 string nonce,
                                 string tag,
                                 string body)
        {
            // Errors inside the try are logged and turned into false, not rethrown. not.merchant
            // is read before the try, though, so a missing merchant throws to sgwcallback instead.
            Boolean ret = false;

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = GetTerminalConnString(not.merchant.terminalId.ToString());

            try
            {
                conn.Open();
                ActDBNotificationTerminal(conn);

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                // Parameters are bound by name, so their order does not have to follow the column
                // list; SIBS_data takes the database server's getdate().
                cmd.CommandText = "INSERT INTO ECU4_EPagamentos_Requests (SIBS_data, SIBS_secret, SIBS_ip, SIBS_tag, SIBS_nonce, SIBS_body) VALUES (getdate(), @SIBS_secret, @SIBS_ip, @SIBS_tag, @SIBS_nonce, @SIBS_body)  ";
                
                cmd.Parameters.Add("@SIBS_ip", SqlDbType.VarChar, 40).Value = ip;
                // The secret column is written as NULL; the secret argument is never used.
                cmd.Parameters.Add("@SIBS_secret", SqlDbType.Text).Value = DBNull.Value;
                cmd.Parameters.Add("@SIBS_nonce", SqlDbType.Text).Value = nonce;
                cmd.Parameters.Add("@SIBS_tag", SqlDbType.Text).Value = tag;
                cmd.Parameters.Add("@SIBS_body", SqlDbType.Text).Value = body;            

                cmd.ExecuteNonQuery();

                ret = true;
                
            }
            catch (Exception ex)
            {
                ret = false;
                MainMod.WriteEventLog(ex, MainMod.EventLogAppKey,
                        "EPagamentosService.SaveRequest", "conn.Open2Exec", EventLogEntryType.Error);

            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
            return ret;
        }

        //------------------------------------------------
        private string GetTerminalConnString (string terminalID )
        {
            // Returns the empty string when no configured terminal matches, which makes the
            // caller's conn.Open fail.
            string connstr = "";
            var cfg = new ServiceConfig();

            // Find returns the first configured terminal whose TerminalID equals the given text.
            var terminal = cfg.Terminais.Find(x => x.TerminalID.Equals(terminalID));
            if (terminal != null)
            {
                connstr = MainMod.ConnStrManual(terminal.Server, terminal.Database, terminal.Login, terminal.Password);
            }


           
            return connstr;            
        }

        
        //----------------------------------------------------------
        public static void ActDBNotificationTerminal(SqlConnection conn)
        {
            // Brings both tables up to the layout this service writes. It is called on each
            // connection before use, so these CreateTable, AddField and CreateIndex calls run on
            // every request. The notification table carries the columns for both providers, and
            // each row fills only its own provider's set.
            MainMod.CreateTable(conn, "ECU4_EPagamentos_CallbackNotifications",true);

            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "Provider", "smallint null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_Data", "datetime null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_ReturnStatusMsg", "varchar(40) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_ReturnStatusCode", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_PaymentStatus", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_PaymentMethod", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_TransactionID", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_AmountCurrency", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_AmountValue", "money null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_TerminalID", "varchar(20) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_PaymentType", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "SIBS_NotificationID", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "IFTP_Data", "datetime null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "IFTP_Status", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "IFTP_TransactionID", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "IFTP_Valor", "money null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "IFTP_Reference", "varchar(20) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_CallbackNotifications", "IFTP_Chave", "text null", true);
            

            // Each index pairs Provider with that provider's transaction ID column, one index for
            // each callback source.
            MainMod.CreateIndex(conn, "ECU4_EPagamentos_CallbackNotifications_IDX1", "ECU4_EPagamentos_CallbackNotifications", "Provider, SIBS_TransactionID",false);
            MainMod.CreateIndex(conn, "ECU4_EPagamentos_CallbackNotifications_IDX2", "ECU4_EPagamentos_CallbackNotifications", "Provider, IFTP_TransactionID",false);
            

            /******** tabela ECU4_EPagamentos_Requests ********/
            MainMod.CreateTable(conn, "ECU4_EPagamentos_Requests",true);

            // Requests table for the raw encrypted callbacks that SaveRequest inserts.
            MainMod.AddField(conn, "ECU4_EPagamentos_Requests", "SIBS_data", "datetime null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Requests", "SIBS_ip", "varchar(40) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Requests", "SIBS_secret", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Requests", "SIBS_nonce", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Requests", "SIBS_tag", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Requests", "SIBS_body", "text null", true);

        }

        //--------------------------------------------------------
        private bool SaveNotification(int Provider, SGWNotification not)
        {
            // Stores one decrypted notification and moves the transaction's status in a single SQL
            // transaction. On any error both steps are rolled back, the error is logged and
            // rethrown to sgwcallback, so ret is only ever returned as true.
            Boolean ret = false;
           
            SqlTransaction sqlTransaction = null;
          
            // obter configuração de ligação dos possíveis servidores:           

            SqlConnection conn = new SqlConnection();
            // The terminal comes from the notification body, so the row lands in the database of
            // merchant.terminalId.
            conn.ConnectionString =
                        GetTerminalConnString(not.merchant.terminalId.ToString());

            try
            {
                conn.Open();
                //Act the database
                ActDBNotificationTerminal(conn);

                // The schema update above runs before BeginTransaction, so any column or table
                // changes persist even if the insert is rolled back.
                sqlTransaction = conn.BeginTransaction();

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                // Every command on this connection has to carry the open transaction, which is why
                // UpdateLastStatus receives it.
                cmd.Transaction = sqlTransaction;
                cmd.CommandText = "INSERT INTO ECU4_EPagamentos_CallbackNotifications (Provider, SIBS_Data, SIBS_ReturnStatusMsg, SIBS_ReturnStatusCode, SIBS_PaymentStatus, SIBS_PaymentMethod, SIBS_TransactionID, SIBS_AmountCurrency, SIBS_AmountValue, SIBS_TerminalID, SIBS_PaymentType, SIBS_NotificationID) VALUES (@Provider, getdate(), @SIBS_ReturnStatusMsg, @SIBS_ReturnStatusCode, @SIBS_PaymentStatus, @SIBS_PaymentMethod, @SIBS_TransactionID, @SIBS_AmountCurrency, @SIBS_AmountValue, @SIBS_TerminalID, @SIBS_PaymentType, @SIBS_NotificationID)  ";
                
                cmd.Parameters.Add("@Provider", SqlDbType.SmallInt).Value = Provider;
                cmd.Parameters.Add("@SIBS_ReturnStatusMsg", SqlDbType.VarChar, 40).Value = not.returnStatus.statusMsg;
                cmd.Parameters.Add("@SIBS_ReturnStatusCode", SqlDbType.VarChar, 10).Value = not.returnStatus.statusCode;
                cmd.Parameters.Add("@SIBS_PaymentStatus", SqlDbType.VarChar, 10).Value = not.paymentStatus;
                cmd.Parameters.Add("@SIBS_PaymentMethod", SqlDbType.VarChar, 10).Value = not.paymentMethod;
                cmd.Parameters.Add("@SIBS_TransactionID", SqlDbType.VarChar, 50).Value = not.transactionID;
                cmd.Parameters.Add("@SIBS_AmountCurrency", SqlDbType.VarChar, 10).Value = not.amount.currency;
                cmd.Parameters.Add("@SIBS_AmountValue", SqlDbType.Money).Value = not.amount.value;
                cmd.Parameters.Add("@SIBS_TerminalID", SqlDbType.VarChar, 20).Value = not.merchant.terminalId;
                cmd.Parameters.Add("@SIBS_PaymentType", SqlDbType.VarChar, 10).Value =  not.paymentType;
                cmd.Parameters.Add("@SIBS_NotificationID", SqlDbType.VarChar, 50).Value = not.notificationID;

                cmd.ExecuteNonQuery();

                // Update estado e estadoelsif da transação na EPagamentos_Transactions:
                UpdateLastStatus(sqlTransaction ,conn, not.transactionID, not.paymentStatus);
             
                // Commits only after both the insert and the status update have succeeded, keeping
                // the two together.
                sqlTransaction.Commit();
                ret = true;
            }
            catch (Exception ex)
            {
                if (sqlTransaction != null)
                {
                    // Null only when the failure happened before BeginTransaction, in Open or in
                    // the schema update.
                    sqlTransaction.Rollback();
                }
                ret = false;
                MainMod.WriteEventLog(ex, MainMod.EventLogAppKey,
                        "EPagamentosService.SaveNotification", "conn.Open", EventLogEntryType.Error);
                throw ex;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }

            return ret;
        }

        //----------------------------------
        int UpdateLastStatus(SqlTransaction trans, SqlConnection conn, string transactionID, string status)
        {
            // Returns 1 whenever the statement ran, even if it matched no row; ExecuteNonQuery's
            // row count is not checked.
            int ret = 0;
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                // Updates only when EstadoElsif is not '1' (null counts as empty) and LastStatus
                // differs from the new status. Example: LastStatus "Pending" with EstadoElsif null
                // and status "Success" updates the row, and a repeated "Success" callback then
                // changes nothing. A row with NULL LastStatus is not matched, because the <>
                // comparison with NULL is not true.
                cmd.CommandText = "UPDATE ECU4_EPagamentos_Transactions set LastStatus=@laststatus, EstadoElsif=@estadoelsif WHERE TransactionID=@transactionID and isnull(EstadoElsif,'')<>'1' and LastStatus<>@laststatus ";

                cmd.Parameters.Add("@laststatus", SqlDbType.VarChar, 20).Value = status;
                cmd.Parameters.Add("@estadoelsif", SqlDbType.VarChar, 1).Value = MainMod.Converte_LastStatus2ELSIF(status);
                cmd.Parameters.Add("@transactionID", SqlDbType.VarChar, 50).Value = transactionID;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();

                ret = 1;
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, MainMod.EventLogAppKey,
                        "EPagamentosService.UpdateLastStatus", "", EventLogEntryType.Error);
                ret = 0;
                // Rethrows so SaveNotification rolls back the notification it inserted.
                throw;
            }
            return ret;
        }


        //------------------------------------------------------
        public string ServiceVersion()
        {
            // Fixed version string returned to callers.
            return "20240101";
        }
        //------------------------------------------------------

    }
}
