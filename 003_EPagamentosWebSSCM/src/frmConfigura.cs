/*
 * Loads the service settings held by a ServiceConfig into the form's controls and shows the stored
 * terminals in a list. The user edits them here, and on saving they are validated and written back
 * through SaveConfig. The form also starts and stops the Windows service "EPagamentosWebService".
 * A 1500 ms timer refreshes the service status, rebuilds the two callback addresses from host
 * name, port and chosen certificate, and locks editing while the service runs. A second timer
 * polls the config directory for an exit file and closes the form when one appears. Terminal
 * passwords are held in the list as BlowfishEncrypt output keyed with MainMod.benc and are
 * decrypted only when saving or editing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using EPagamentosWebSCom;
using System.Data.SqlClient;

namespace EPagamentosWebSSCM {
    public class frmConfigura : Form {
        /// <summary>
        /// The single settings object for the form. The constructor copies it into the controls,
        /// butGravar_Click copies the controls back, and tmrCheckAct_Tick uses its GetConfigDir to
        /// find the exit file.
        /// </summary>
        private ServiceConfig conf = new ServiceConfig();
        private Button butStop;
        private Button butStart;
        private Button butGravar;
        private Button butFechar;
        private Label label4;
        private TextBox txtPassword;
        private Label label3;
        private TextBox txtLogin;
        private TextBox txtServer;
        private Label label2;
        private Label label1;
        private Label label13;
        private TextBox txtJalridorURL;
        private NumericUpDown eintServerPort;
        private TextBox txtDatabase;
        private Label label5;
        /// <summary>
        /// Bound in InitializeComponent to the service named "EPagamentosWebService". Start, Stop
        /// and status polling all go through this one controller.
        /// </summary>
        private ServiceController srvCont;
        private Timer tmrRefreshServiceStatus;
        private Timer tmrCheckAct;
        private Label label6;
        private eCombo eselSSLCert;
        private TextBox txtHostName;
        private Label label7;
        private IContainer components = null;
        private Panel panControls;
        private Label label8;
        private TextBox txtWebHook;
        private Label label9;
        private Label label10;
        private TextBox txtSecret;
        private Label label11;
        private eTabControl tabMain;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private Button butEliminarTerm;
        private Button butAdicionarTerm;
        private Button butAlterarTerm;
        private eListView lvwTerminais;
        private Label label12;
        private TextBox txtWebHookIFTP;

        public frmConfigura() {
            InitializeComponent();

            //Lista de terminais
            lvwTerminais.MultiSelect = false;
            // TerminalID is also the item key passed to AddNewItem below, which is what lets
            // butEliminarTerm_Click remove a row with RemoveByKey.
            lvwTerminais.AppendColumn("TerminalID", "Terminal", 120, HorizontalAlignment.Left, ColumnType._string, 0, "", true);
            lvwTerminais.AppendColumn("Server", "Servidor", 200, HorizontalAlignment.Left, ColumnType._string);
            lvwTerminais.AppendColumn("Login", "Login", 120, HorizontalAlignment.Left, ColumnType._string);
            // Width 0 keeps the password column out of view. Its cells hold the encrypted form of
            // each password, not plain text.
            lvwTerminais.AppendColumn("Password", "Password", 0, HorizontalAlignment.Left, ColumnType._string);
            lvwTerminais.AppendColumn("Database", "Base de Dados", 150, HorizontalAlignment.Left, ColumnType._string);

            // Only certificates from the LocalMachine "My" store are offered. An empty Chave later
            // means no certificate was chosen.
            eselSSLCert.Lista = MainMod.getListaCertificados(StoreName.My, StoreLocation.LocalMachine);

            //Carregar informação do serviço
            EPagamentosWebS.EPagamentosService service = new EPagamentosWebS.EPagamentosService();
            // A service object is created here only to read its version for the window title.
            this.Text = string.Format("Configuração Pagamentos Eletrónicos - Webservice (v{0})", service.ServiceVersion());

            txtServer.Text = conf.Server;
            txtLogin.Text = conf.Login;
            txtPassword.Text = conf.Password;
            // eintServerPort accepts only 1 to 65535. A stored port outside that range, such as 0,
            // makes this NumericUpDown assignment throw.
            eintServerPort.Value = MainMod.drint(conf.ServerPort);
            txtDatabase.Text = conf.Database;
            txtJalridorURL.Text = conf.JalridorURL;
            txtHostName.Text = conf.HostName;
            eselSSLCert.Chave = conf.SSLCertSN;
            txtSecret.Text = conf.Secret;

            //Mostrar lista de terminais
            lvwTerminais.Items.Clear();
            foreach (var t in conf.Terminais) {
                int i = lvwTerminais.AddNewItem(t.TerminalID);
                lvwTerminais.setColumnValue(i, "TerminalID", t.TerminalID);
                lvwTerminais.setColumnValue(i, "Server", t.Server);
                lvwTerminais.setColumnValue(i, "Login", t.Login);
                // Encrypting before storing means every Password cell is ciphertext.
                // butGravar_Click and butAlterarTerm_Click must decrypt it with the same key,
                // MainMod.benc.
                lvwTerminais.setColumnValue(i, "Password", MainMod.BlowfishEncrypt(t.Password, MainMod.benc));
                lvwTerminais.setColumnValue(i, "Database", t.Database);
            }

            // Runs once before the timer starts. panControls is created disabled in the designer
            // and stays locked until this first status check decides whether editing is allowed.
            RefreshServiceStatus();

            // The interval is set before Start, so the first automatic refresh comes 1500 ms after
            // construction.
            tmrRefreshServiceStatus.Interval = 1500;
            tmrRefreshServiceStatus.Start();

            // Called directly while tmrCheckAct is still disabled. A leftover exit file is
            // therefore deleted without closing a form that has not been shown yet. After this the
            // timer runs at the WinForms default interval.
            tmrCheckAct_Tick(null, null);
            tmrCheckAct.Enabled = true;
        }

        private void butFechar_Click(object sender, EventArgs e) {
            this.Close();
        }

        /// <summary>
        /// The checks run in a fixed order and stop at the first failure, focusing the offending
        /// field. Because the database connection is tested before the secret is checked, a
        /// connection attempt is made even when the secret is empty. The password may be empty.
        /// </summary>
        private void butGravar_Click(object sender, EventArgs e) {

            if (txtServer.Text.Length == 0) {
                MessageBox.Show("Tem que preencher o SQL Server", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtServer.Focus();
                return;
            }

            if (txtLogin.Text.Length == 0) {
                MessageBox.Show("Tem que preencher o SQL Login", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtLogin.Focus();
                return;
            }

            if (txtDatabase.Text.Length == 0) {
                MessageBox.Show("Tem que preencher a base de dados onde ficam guardadas as notificações", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtDatabase.Focus();
                return;
            }

            // On failure CheckSQLDatabase has already shown the exception text, so the user sees
            // two dialogs in a row.
            if (!CheckSQLDatabase()) {
                MessageBox.Show("Não foi possível efectuar uma ligação com sucesso com os dados introduzidos!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtServer.Focus();
                return;
            }

            if (txtSecret.Text.Length == 0) {
                MessageBox.Show("Tem que preencher a chave de desencriptação das notificações SIBSGateway Webhook", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtSecret.Focus();
                return;
            }

            // conf is changed only after every check has passed, so a rejected save leaves the
            // in-memory settings untouched.
            conf.Server = txtServer.Text;
            conf.Login = txtLogin.Text;
            conf.Password = txtPassword.Text;
            conf.ServerPort = MainMod.drint(eintServerPort.Value);
            conf.Database = txtDatabase.Text;
            conf.JalridorURL = txtJalridorURL.Text;
            conf.SSLCertSN = eselSSLCert.Chave;
            conf.HostName = txtHostName.Text;
            conf.Secret = txtSecret.Text;

            // The terminal list is rebuilt from the rows in display order, so the list view is the
            // only source of terminals at save time. An empty list saves no terminals.
            conf.Terminais.Clear();
            for (int i = 0; i < lvwTerminais.Items.Count; i++) {
                ConfigTerminal cTerm = new ConfigTerminal();
                cTerm.TerminalID = lvwTerminais.getColumnValue(i, "TerminalID", false).ToString();
                cTerm.Server = lvwTerminais.getColumnValue(i, "Server", false).ToString();
                cTerm.Login = lvwTerminais.getColumnValue(i, "Login", false).ToString();
                // Turns the ciphertext cell back into plain text before storing it in
                // ConfigTerminal, the reverse of the encryption done in the constructor.
                cTerm.Password = MainMod.BlowfishDecrypt(lvwTerminais.getColumnValue(i, "Password", false).ToString(), MainMod.benc);
                cTerm.Database = lvwTerminais.getColumnValue(i, "Database", false).ToString();
                conf.Terminais.Add(cTerm);
            }

            if (lvwTerminais.Items.Count > 0) {
                lvwTerminais.setSelectedItem(0);
            }

            // No confirmation is shown after writing.
            conf.SaveConfig();
        }

        private void tmrRefreshServiceStatus_Tick(object sender, EventArgs e) {
            RefreshServiceStatus();
        }

        /// <summary>
        /// Shared Enter handler that preselects the field's content. For a NumericUpDown it selects
        /// as many characters as the value's text has; for example, a value of 8080 gives "8080"
        /// and selects 4 characters.
        /// </summary>
        private void txt_Enter(object sender, EventArgs e) {
            if (sender is NumericUpDown) {
                NumericUpDown txt = (NumericUpDown)sender;
                txt.Select(0, txt.Value.ToString().Trim().Length);
            }
            else {
                TextBox txt = (TextBox)sender;
                txt.SelectAll();
            }
        }

        /// <summary>
        /// Verifica se o serviço o mandou fechar este programa
        /// </summary>
        private void tmrCheckAct_Tick(object sender, EventArgs e) {
            // Pending window messages are processed before the file check on every tick.
            Application.DoEvents();

            if (File.Exists(conf.GetConfigDir() + "\\" + MainMod.SCMExitFileName)) {
                // Apagar o ficheiro que pede o fecho desde aplicação
                try {
                    // A failed delete is ignored and the close still happens.
                    File.Delete(conf.GetConfigDir() + "\\" + MainMod.SCMExitFileName);
                }
                catch { }
                // Enabled is false only during the direct call from the constructor, which keeps
                // the form from closing itself before it is shown.
                if (tmrCheckAct.Enabled) this.Close();
            }
        }

        private void butStart_Click(object sender, EventArgs e) {
            // The refresh timer is paused and restarted around the call. An immediate refresh then
            // updates the buttons, and the 1500 ms countdown starts again. Start and Stop return
            // without waiting, so a pending state can show both buttons disabled until the next
            // tick.
            tmrRefreshServiceStatus.Stop();
            try {
                // Any exception here is swallowed, for example missing rights or a service that is
                // not installed. The status refresh that follows then shows the real state.
                srvCont.Start();
            }
            catch { }
            RefreshServiceStatus();
            tmrRefreshServiceStatus.Start();
        }

        private void butStop_Click(object sender, EventArgs e) {
            tmrRefreshServiceStatus.Stop();
            try {
                srvCont.Stop();
            }
            catch { }
            RefreshServiceStatus();
            tmrRefreshServiceStatus.Start();
        }

        private void RefreshServiceStatus() {
            int Port = MainMod.drint(eintServerPort.Value);
            if (eselSSLCert.Chave.Equals("")) {
                // NÃO está seleccionado Certificado Instalado
                if (Port == 80) {
                    //Formato Standard
                    txtWebHook.Text = string.Format("http://{0}/ECallBackService/sgwcallback", txtHostName.Text);
                    // The bracketed tokens such as [REFERENCIA] are left in the address as literal
                    // text.
                    txtWebHookIFTP.Text = string.Format("http://{0}/ECallBackService/iftp_callback?" +
                                                        "chave=[CHAVE_ANTI_PHISHING]&" +
                                                        "referencia=[REFERENCIA]&" +
                                                        "idpedido=[ID_TRANSACAO]&" +
                                                        "valor=[VALOR]&" +
                                                        "datahorapag=[DATA_HORA_PAGAMENTO]&" +
                                                        "estado=[ESTADO]", txtHostName.Text);
                }
                else {
                    //Inc. Porto
                    txtWebHook.Text = string.Format("http://{0}:{1}/ECallBackService/sgwcallback", txtHostName.Text, eintServerPort.Value);
                    txtWebHookIFTP.Text = string.Format("http://{0}:{1}/ECallBackService/iftp_callback?" +
                                                        "chave=[CHAVE_ANTI_PHISHING]&" +
                                                        "referencia=[REFERENCIA]&" +
                                                        "idpedido=[ID_TRANSACAO]&" +
                                                        "valor=[VALOR]&" +
                                                        "datahorapag=[DATA_HORA_PAGAMENTO]&" +
                                                        "estado=[ESTADO]", txtHostName.Text, eintServerPort.Value);
                }
            }
            else
            {
                // Está seleccionado Certificado Instalado
                if (Port == 443) {
                    //Formato Standard
                    txtWebHook.Text = string.Format("https://{0}/ECallBackService/sgwcallback", txtHostName.Text);
                    txtWebHookIFTP.Text = string.Format("https://{0}/ECallBackService/iftp_callback?" +
                                                        "chave=[CHAVE_ANTI_PHISHING]&" +
                                                        "referencia=[REFERENCIA]&" +
                                                        "idpedido=[ID_TRANSACAO]&" +
                                                        "valor=[VALOR]&" +
                                                        "datahorapag=[DATA_HORA_PAGAMENTO]&" +
                                                        "estado=[ESTADO]", txtHostName.Text);
                }
                else {
                    //Inc. Porto
                    txtWebHook.Text = string.Format("https://{0}:{1}/ECallBackService/sgwcallback", txtHostName.Text, eintServerPort.Value);
                    txtWebHookIFTP.Text = string.Format("https://{0}:{1}/ECallBackService/iftp_callback?" +
                                                        "chave=[CHAVE_ANTI_PHISHING]&" +
                                                        "referencia=[REFERENCIA]&" +
                                                        "idpedido=[ID_TRANSACAO]&" +
                                                        "valor=[VALOR]&" +
                                                        "datahorapag=[DATA_HORA_PAGAMENTO]&" +
                                                        "estado=[ESTADO]", txtHostName.Text, eintServerPort.Value);
                }
            }

            // Both flags stay false if the status query throws or the service is in a pending
            // state.
            bool running = false;
            bool stopped = false;

            try {
                srvCont.Refresh();
                if (srvCont.Status == ServiceControllerStatus.Running) {
                    running = true;
                    stopped = false;
                }
                else if (srvCont.Status == ServiceControllerStatus.Stopped) {
                    running = false;
                    stopped = true;
                }
                else {
                    running = false;
                    stopped = false;
                }
            }
            catch (Exception) { }

            // Running enables only Stop and locks the general fields and terminal buttons. Stopped
            // enables only Start and unlocks editing. Pending states or query errors disable both
            // service buttons but leave editing unlocked.
            butStart.Enabled = stopped;
            butStop.Enabled = running;
            panControls.Enabled = !running;
            butAdicionarTerm.Enabled = !running;
            butEliminarTerm.Enabled = !running;
            butAlterarTerm.Enabled = !running;
        }

        /// <summary>
        /// KeyPreview is set, so the form sees keys before its controls. Enter moves focus forward
        /// and Escape moves it backward, wrapping around, and Handled stops the key from being
        /// processed further.
        /// </summary>
        private void frmConfigura_KeyPress(object sender, KeyPressEventArgs e) {
            if (e.KeyChar == (char)Keys.Enter) {
                this.SelectNextControl(this.ActiveControl, true, true, true, true);
                e.Handled = true;
            }
            else if (e.KeyChar == (char)Keys.Escape) {
                this.SelectNextControl(this.ActiveControl, false, true, true, true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns true only if a connection built from the four fields opens. The connection is
        /// closed and disposed in finally, whatever the outcome.
        /// </summary>
        private bool CheckSQLDatabase() {
            bool result = true;
            string ConnStr = MainMod.ConnStrManual(txtServer.Text, txtDatabase.Text, txtLogin.Text, txtPassword.Text);
            SqlConnection sqlcon = new SqlConnection();
            sqlcon.ConnectionString = ConnStr;

            try {
                sqlcon.Open();
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                result = false;
            }
            finally {
                if (sqlcon.State == ConnectionState.Open) sqlcon.Close();
                sqlcon.Dispose();
            }

            return result;
        }

        private void butAdicionarTerm_Click(object sender, EventArgs e) {
            frmTerminalIDIns f = new frmTerminalIDIns();
            // Mode "N" with empty values. The list is handed to the dialog, and this method itself
            // adds nothing to it.
            f.ShowForm(this, "N", lvwTerminais, "", "", "", "", "");
            f.Dispose();
        }

        private void butAlterarTerm_Click(object sender, EventArgs e) {
            if (lvwTerminais.SelectedItems.Count == 0) {
                lvwTerminais.Focus();
                return;
            }

            frmTerminalIDIns f = new frmTerminalIDIns();
            // Mode "A" with the selected row's values. The password is decrypted first, so the
            // dialog receives plain text.
            f.ShowForm(this, "A", lvwTerminais,
                lvwTerminais.getColumnValue("TerminalID", false).ToString(),
                lvwTerminais.getColumnValue("Server", false).ToString(),
                lvwTerminais.getColumnValue("Login", false).ToString(),
                MainMod.BlowfishDecrypt(lvwTerminais.getColumnValue("Password", false).ToString(), MainMod.benc),
                lvwTerminais.getColumnValue("Database", false).ToString());
            f.Dispose();
        }

        private void butEliminarTerm_Click(object sender, EventArgs e) {
            if (lvwTerminais.SelectedItems.Count == 0) {
                lvwTerminais.Focus();
                return;
            }

            if (lvwTerminais.Items.Count > 0) {
                DialogResult response = MessageBox.Show("Confirma a eliminação do registo selecionado?", "Pergunta:",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (response == DialogResult.Yes) {
                    // Removal is by key: the selected row's TerminalID value matches the key each
                    // row was added with.
                    lvwTerminais.Items.RemoveByKey(lvwTerminais.getColumnValue("TerminalID", true).ToString());
                }
            }
            lvwTerminais.Focus();
        }

        private void tabMain_SelectedIndexChanged(object sender, EventArgs e) {
            // The selected tab's Tag is converted with drint. A value of 0 focuses the update URL
            // field, 1 focuses the terminal list, and any other value changes nothing.
            int idx = MainMod.drint(tabMain.SelectedTab.Tag);
            if (idx == 0) txtJalridorURL.Focus();
            if (idx == 1) lvwTerminais.Focus();
        }

        private void frmConfigura_Load(object sender, EventArgs e) {
        }

        /// <summary>
        /// The components container owns both timers, because they were created with it, so
        /// disposing it stops and releases them.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmConfigura));
            this.butStop = new System.Windows.Forms.Button();
            this.butStart = new System.Windows.Forms.Button();
            this.butGravar = new System.Windows.Forms.Button();
            this.butFechar = new System.Windows.Forms.Button();
            this.srvCont = new System.ServiceProcess.ServiceController();
            this.tmrRefreshServiceStatus = new System.Windows.Forms.Timer(this.components);
            this.tmrCheckAct = new System.Windows.Forms.Timer(this.components);
            this.label8 = new System.Windows.Forms.Label();
            this.txtWebHook = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.tabMain = new EPagamentosWebSCom.eTabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.panControls = new System.Windows.Forms.Panel();
            this.txtHostName = new System.Windows.Forms.TextBox();
            this.txtSecret = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txtLogin = new System.Windows.Forms.TextBox();
            this.txtJalridorURL = new System.Windows.Forms.TextBox();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.eselSSLCert = new EPagamentosWebSCom.eCombo();
            this.label1 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.eintServerPort = new System.Windows.Forms.NumericUpDown();
            this.label5 = new System.Windows.Forms.Label();
            this.txtDatabase = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.butEliminarTerm = new System.Windows.Forms.Button();
            this.butAdicionarTerm = new System.Windows.Forms.Button();
            this.butAlterarTerm = new System.Windows.Forms.Button();
            this.lvwTerminais = new EPagamentosWebSCom.eListView();
            this.label12 = new System.Windows.Forms.Label();
            this.txtWebHookIFTP = new System.Windows.Forms.TextBox();
            this.tabMain.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.panControls.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.eintServerPort)).BeginInit();
            this.tabPage2.SuspendLayout();
            this.SuspendLayout();
            // 
            // butStop
            // 
            this.butStop.Image = ((System.Drawing.Image)(resources.GetObject("butStop.Image")));
            this.butStop.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.butStop.Location = new System.Drawing.Point(19, 436);
            this.butStop.Name = "butStop";
            this.butStop.Size = new System.Drawing.Size(111, 45);
            this.butStop.TabIndex = 1;
            this.butStop.Text = "&Parar";
            this.butStop.UseVisualStyleBackColor = true;
            this.butStop.Click += new System.EventHandler(this.butStop_Click);
            // 
            // butStart
            // 
            this.butStart.Image = ((System.Drawing.Image)(resources.GetObject("butStart.Image")));
            this.butStart.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.butStart.Location = new System.Drawing.Point(136, 436);
            this.butStart.Name = "butStart";
            this.butStart.Size = new System.Drawing.Size(111, 45);
            this.butStart.TabIndex = 2;
            this.butStart.Text = "&Iniciar";
            this.butStart.UseVisualStyleBackColor = true;
            this.butStart.Click += new System.EventHandler(this.butStart_Click);
            // 
            // butGravar
            // 
            this.butGravar.Image = ((System.Drawing.Image)(resources.GetObject("butGravar.Image")));
            this.butGravar.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.butGravar.Location = new System.Drawing.Point(347, 436);
            this.butGravar.Name = "butGravar";
            this.butGravar.Size = new System.Drawing.Size(111, 45);
            this.butGravar.TabIndex = 3;
            this.butGravar.Text = "&Gravar";
            this.butGravar.UseVisualStyleBackColor = true;
            this.butGravar.Click += new System.EventHandler(this.butGravar_Click);
            // 
            // butFechar
            // 
            this.butFechar.Image = ((System.Drawing.Image)(resources.GetObject("butFechar.Image")));
            this.butFechar.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.butFechar.Location = new System.Drawing.Point(467, 436);
            this.butFechar.Name = "butFechar";
            this.butFechar.Size = new System.Drawing.Size(111, 45);
            this.butFechar.TabIndex = 4;
            this.butFechar.Text = "&Fechar";
            this.butFechar.UseVisualStyleBackColor = true;
            this.butFechar.Click += new System.EventHandler(this.butFechar_Click);
            // 
            // srvCont
            // 
            this.srvCont.ServiceName = "EPagamentosWebService";
            // 
            // tmrRefreshServiceStatus
            // 
            this.tmrRefreshServiceStatus.Tick += new System.EventHandler(this.tmrRefreshServiceStatus_Tick);
            // 
            // tmrCheckAct
            // 
            this.tmrCheckAct.Tick += new System.EventHandler(this.tmrCheckAct_Tick);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(19, 292);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(202, 13);
            this.label8.TabIndex = 8;
            this.label8.Text = "Endereço de resposta a registar na SIBS:";
            // 
            // txtWebHook
            // 
            this.txtWebHook.Location = new System.Drawing.Point(22, 308);
            this.txtWebHook.Name = "txtWebHook";
            this.txtWebHook.ReadOnly = true;
            this.txtWebHook.Size = new System.Drawing.Size(559, 20);
            this.txtWebHook.TabIndex = 9;
            this.txtWebHook.TabStop = false;
            // 
            // label9
            // 
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.Location = new System.Drawing.Point(19, 370);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(562, 26);
            this.label9.TabIndex = 10;
            this.label9.Text = "É necessário que haja um redirecionamento no seu router do tráfego do porto 443 para o endereço IP no qual está a correr este serviço.";
            // 
            // label10
            // 
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label10.Location = new System.Drawing.Point(20, 405);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(561, 26);
            this.label10.TabIndex = 11;
            this.label10.Text = "O certificado escolhido tem que ter uma cadeia de certificação válida e não pode ser um certificado autoassinado.";
            // 
            // tabMain
            // 
            this.tabMain.Controls.Add(this.tabPage1);
            this.tabMain.Controls.Add(this.tabPage2);
            this.tabMain.Location = new System.Drawing.Point(12, 12);
            this.tabMain.Name = "tabMain";
            this.tabMain.SelectedIndex = 0;
            this.tabMain.Size = new System.Drawing.Size(573, 277);
            this.tabMain.TabIndex = 0;
            this.tabMain.SelectedIndexChanged += new System.EventHandler(this.tabMain_SelectedIndexChanged);
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.panControls);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(565, 251);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Gerais";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // panControls
            // 
            this.panControls.Controls.Add(this.txtHostName);
            this.panControls.Controls.Add(this.txtSecret);
            this.panControls.Controls.Add(this.label11);
            this.panControls.Controls.Add(this.txtPassword);
            this.panControls.Controls.Add(this.label13);
            this.panControls.Controls.Add(this.label3);
            this.panControls.Controls.Add(this.label7);
            this.panControls.Controls.Add(this.label2);
            this.panControls.Controls.Add(this.txtLogin);
            this.panControls.Controls.Add(this.txtJalridorURL);
            this.panControls.Controls.Add(this.txtServer);
            this.panControls.Controls.Add(this.eselSSLCert);
            this.panControls.Controls.Add(this.label1);
            this.panControls.Controls.Add(this.label6);
            this.panControls.Controls.Add(this.eintServerPort);
            this.panControls.Controls.Add(this.label5);
            this.panControls.Controls.Add(this.txtDatabase);
            this.panControls.Controls.Add(this.label4);
            this.panControls.Enabled = false;
            this.panControls.Location = new System.Drawing.Point(6, 4);
            this.panControls.Name = "panControls";
            this.panControls.Size = new System.Drawing.Size(555, 242);
            this.panControls.TabIndex = 0;
            // 
            // txtHostName
            // 
            this.txtHostName.Location = new System.Drawing.Point(10, 67);
            this.txtHostName.Name = "txtHostName";
            this.txtHostName.Size = new System.Drawing.Size(534, 20);
            this.txtHostName.TabIndex = 1;
            // 
            // txtSecret
            // 
            this.txtSecret.Location = new System.Drawing.Point(10, 214);
            this.txtSecret.Name = "txtSecret";
            this.txtSecret.Size = new System.Drawing.Size(534, 20);
            this.txtSecret.TabIndex = 8;
            this.txtSecret.UseSystemPasswordChar = true;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(10, 198);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(332, 13);
            this.label11.TabIndex = 16;
            this.label11.Text = "Chave para desencriptar notificações do Webhook SIBS Backoffice:";
            // 
            // txtPassword
            // 
            this.txtPassword.Enabled = false;
            this.txtPassword.Location = new System.Drawing.Point(353, 103);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(192, 20);
            this.txtPassword.TabIndex = 5;
            this.txtPassword.UseSystemPasswordChar = true;
            this.txtPassword.Visible = false;
            this.txtPassword.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(7, 9);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(184, 13);
            this.label13.TabIndex = 0;
            this.label13.Text = "Endereço p/ Atualização Automatica:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Enabled = false;
            this.label3.Location = new System.Drawing.Point(350, 87);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(56, 13);
            this.label3.TabIndex = 14;
            this.label3.Text = "Password:";
            this.label3.Visible = false;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(7, 51);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(208, 13);
            this.label7.TabIndex = 2;
            this.label7.Text = "Nome de domínio do endereço de retorno:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Enabled = false;
            this.label2.Location = new System.Drawing.Point(350, 48);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(36, 13);
            this.label2.TabIndex = 12;
            this.label2.Text = "Login:";
            this.label2.Visible = false;
            // 
            // txtLogin
            // 
            this.txtLogin.Enabled = false;
            this.txtLogin.Location = new System.Drawing.Point(352, 64);
            this.txtLogin.Name = "txtLogin";
            this.txtLogin.Size = new System.Drawing.Size(192, 20);
            this.txtLogin.TabIndex = 4;
            this.txtLogin.Visible = false;
            this.txtLogin.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // txtJalridorURL
            // 
            this.txtJalridorURL.Location = new System.Drawing.Point(10, 25);
            this.txtJalridorURL.MaxLength = 0;
            this.txtJalridorURL.Name = "txtJalridorURL";
            this.txtJalridorURL.Size = new System.Drawing.Size(534, 20);
            this.txtJalridorURL.TabIndex = 0;
            this.txtJalridorURL.Text = "https://updates.example/downloads";
            this.txtJalridorURL.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // txtServer
            // 
            this.txtServer.Enabled = false;
            this.txtServer.Location = new System.Drawing.Point(352, 25);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(193, 20);
            this.txtServer.TabIndex = 3;
            this.txtServer.Visible = false;
            this.txtServer.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // eselSSLCert
            // 
            this.eselSSLCert.Chave = "";
            this.eselSSLCert.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.eselSSLCert.FormattingEnabled = true;
            this.eselSSLCert.Lista = "";
            this.eselSSLCert.Location = new System.Drawing.Point(10, 162);
            this.eselSSLCert.Name = "eselSSLCert";
            this.eselSSLCert.Size = new System.Drawing.Size(534, 21);
            this.eselSSLCert.TabIndex = 7;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Enabled = false;
            this.label1.Location = new System.Drawing.Point(350, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(73, 13);
            this.label1.TabIndex = 10;
            this.label1.Text = "Servidor SQL:";
            this.label1.Visible = false;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(7, 146);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(128, 13);
            this.label6.TabIndex = 8;
            this.label6.Text = "Certificado SSL (HTTPS):";
            // 
            // eintServerPort
            // 
            this.eintServerPort.Location = new System.Drawing.Point(10, 106);
            this.eintServerPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.eintServerPort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.eintServerPort.Name = "eintServerPort";
            this.eintServerPort.Size = new System.Drawing.Size(204, 20);
            this.eintServerPort.TabIndex = 2;
            this.eintServerPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.eintServerPort.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.eintServerPort.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Enabled = false;
            this.label5.Location = new System.Drawing.Point(349, 126);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(81, 13);
            this.label5.TabIndex = 6;
            this.label5.Text = "Base de dados:";
            this.label5.Visible = false;
            // 
            // txtDatabase
            // 
            this.txtDatabase.Enabled = false;
            this.txtDatabase.Location = new System.Drawing.Point(352, 142);
            this.txtDatabase.Name = "txtDatabase";
            this.txtDatabase.Size = new System.Drawing.Size(193, 20);
            this.txtDatabase.TabIndex = 6;
            this.txtDatabase.Visible = false;
            this.txtDatabase.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(7, 90);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(35, 13);
            this.label4.TabIndex = 4;
            this.label4.Text = "Porto:";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.butEliminarTerm);
            this.tabPage2.Controls.Add(this.butAdicionarTerm);
            this.tabPage2.Controls.Add(this.butAlterarTerm);
            this.tabPage2.Controls.Add(this.lvwTerminais);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(565, 251);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Terminais";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // butEliminarTerm
            // 
            this.butEliminarTerm.Location = new System.Drawing.Point(445, 213);
            this.butEliminarTerm.Name = "butEliminarTerm";
            this.butEliminarTerm.Size = new System.Drawing.Size(111, 31);
            this.butEliminarTerm.TabIndex = 27;
            this.butEliminarTerm.Text = "Eliminar";
            this.butEliminarTerm.UseVisualStyleBackColor = true;
            this.butEliminarTerm.Click += new System.EventHandler(this.butEliminarTerm_Click);
            // 
            // butAdicionarTerm
            // 
            this.butAdicionarTerm.Location = new System.Drawing.Point(211, 213);
            this.butAdicionarTerm.Name = "butAdicionarTerm";
            this.butAdicionarTerm.Size = new System.Drawing.Size(111, 31);
            this.butAdicionarTerm.TabIndex = 25;
            this.butAdicionarTerm.Text = "Adicionar";
            this.butAdicionarTerm.UseVisualStyleBackColor = true;
            this.butAdicionarTerm.Click += new System.EventHandler(this.butAdicionarTerm_Click);
            // 
            // butAlterarTerm
            // 
            this.butAlterarTerm.Location = new System.Drawing.Point(328, 213);
            this.butAlterarTerm.Name = "butAlterarTerm";
            this.butAlterarTerm.Size = new System.Drawing.Size(111, 31);
            this.butAlterarTerm.TabIndex = 26;
            this.butAlterarTerm.Text = "Alterar";
            this.butAlterarTerm.UseVisualStyleBackColor = true;
            this.butAlterarTerm.Click += new System.EventHandler(this.butAlterarTerm_Click);
            // 
            // lvwTerminais
            // 
            this.lvwTerminais.FullRowSelect = true;
            this.lvwTerminais.HideSelection = false;
            this.lvwTerminais.Location = new System.Drawing.Point(9, 11);
            this.lvwTerminais.Name = "lvwTerminais";
            this.lvwTerminais.Size = new System.Drawing.Size(547, 197);
            this.lvwTerminais.TabIndex = 0;
            this.lvwTerminais.UseCompatibleStateImageBehavior = false;
            this.lvwTerminais.View = System.Windows.Forms.View.Details;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(18, 331);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(238, 13);
            this.label12.TabIndex = 12;
            this.label12.Text = "Endereço de resposta a registar na IFTHENPAY:";
            // 
            // txtWebHookIFTP
            // 
            this.txtWebHookIFTP.Location = new System.Drawing.Point(21, 347);
            this.txtWebHookIFTP.Name = "txtWebHookIFTP";
            this.txtWebHookIFTP.ReadOnly = true;
            this.txtWebHookIFTP.Size = new System.Drawing.Size(559, 20);
            this.txtWebHookIFTP.TabIndex = 13;
            this.txtWebHookIFTP.TabStop = false;
            // 
            // frmConfigura
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(595, 495);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.txtWebHookIFTP);
            this.Controls.Add(this.tabMain);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.txtWebHook);
            this.Controls.Add(this.butStop);
            this.Controls.Add(this.butStart);
            this.Controls.Add(this.butGravar);
            this.Controls.Add(this.butFechar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmConfigura";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Configuração WebService Pagamentos";
            this.Load += new System.EventHandler(this.frmConfigura_Load);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.frmConfigura_KeyPress);
            this.tabMain.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.panControls.ResumeLayout(false);
            this.panControls.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.eintServerPort)).EndInit();
            this.tabPage2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
