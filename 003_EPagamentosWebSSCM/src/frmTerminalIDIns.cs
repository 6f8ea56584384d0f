/*
 * A modal dialog that fills its five text boxes from ShowForm's arguments and, on OK, writes them
 * into a row of the given eListView. In mode "N" that is a new row keyed by the terminal ID;
 * otherwise it is the selected row. The password argument is shown as given, while the Password
 * column receives the text encrypted with MainMod.benc.
 */
using System.Windows.Forms;
using EPagamentosWebSCom;

namespace EPagamentosWebSSCM {
    /// <summary>
    /// The terminal dialog of frmConfigura: adds ("N") or changes ("A") a row of the terminal
    /// list, with the password Blowfish-encrypted in the Password column.
    /// </summary>
    public class frmTerminalIDIns : Form {
        private Label lblTerminalID;
        private TextBox txtTerminalID;
        private Label lblServer;
        private TextBox txtServer;
        private Label lblLogin;
        private TextBox txtLogin;
        private Label lblPassword;
        private TextBox txtPassword;
        private Label lblDatabase;
        private TextBox txtDatabase;
        private Button butOK;
        private Button butCancelar;

        public frmTerminalIDIns() {
            InitializeComponent();
        }

        public void ShowForm(IWin32Window owner, string mode, eListView lvw, string terminalID, string server, string login, string password, string database) {
            txtTerminalID.Text = terminalID;
            txtServer.Text = server;
            txtLogin.Text = login;
            txtPassword.Text = password;
            txtDatabase.Text = database;

            // Cancel, Escape or closing the window leaves the list unchanged.
            if (ShowDialog(owner) != DialogResult.OK) return;

            // Any mode other than "N" changes the selected row, so a selection is needed.
            int i = mode == "N" ? lvw.AddNewItem(txtTerminalID.Text) : lvw.SelectedItems[0].Index;
            // Renaming keeps the row's key in step with an edited terminal ID.
            lvw.Items[i].Name = txtTerminalID.Text;
            lvw.setColumnValue(i, "TerminalID", txtTerminalID.Text);
            lvw.setColumnValue(i, "Server", txtServer.Text);
            lvw.setColumnValue(i, "Login", txtLogin.Text);
            lvw.setColumnValue(i, "Password", MainMod.BlowfishEncrypt(txtPassword.Text, MainMod.benc));
            lvw.setColumnValue(i, "Database", txtDatabase.Text);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent() {
            this.lblTerminalID = new System.Windows.Forms.Label();
            this.txtTerminalID = new System.Windows.Forms.TextBox();
            this.lblServer = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.lblLogin = new System.Windows.Forms.Label();
            this.txtLogin = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.txtDatabase = new System.Windows.Forms.TextBox();
            this.butOK = new System.Windows.Forms.Button();
            this.butCancelar = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblTerminalID
            // 
            this.lblTerminalID.AutoSize = true;
            this.lblTerminalID.Location = new System.Drawing.Point(12, 12);
            this.lblTerminalID.Name = "lblTerminalID";
            this.lblTerminalID.TabIndex = 10;
            this.lblTerminalID.Text = "Terminal:";
            // 
            // txtTerminalID
            // 
            this.txtTerminalID.Location = new System.Drawing.Point(15, 28);
            this.txtTerminalID.Name = "txtTerminalID";
            this.txtTerminalID.Size = new System.Drawing.Size(300, 20);
            this.txtTerminalID.TabIndex = 0;
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(12, 54);
            this.lblServer.Name = "lblServer";
            this.lblServer.TabIndex = 12;
            this.lblServer.Text = "Servidor SQL:";
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(15, 70);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(300, 20);
            this.txtServer.TabIndex = 1;
            // 
            // lblLogin
            // 
            this.lblLogin.AutoSize = true;
            this.lblLogin.Location = new System.Drawing.Point(12, 96);
            this.lblLogin.Name = "lblLogin";
            this.lblLogin.TabIndex = 14;
            this.lblLogin.Text = "Login:";
            // 
            // txtLogin
            // 
            this.txtLogin.Location = new System.Drawing.Point(15, 112);
            this.txtLogin.Name = "txtLogin";
            this.txtLogin.Size = new System.Drawing.Size(300, 20);
            this.txtLogin.TabIndex = 2;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(12, 138);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.TabIndex = 16;
            this.lblPassword.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(15, 154);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(300, 20);
            this.txtPassword.TabIndex = 3;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // lblDatabase
            // 
            this.lblDatabase.AutoSize = true;
            this.lblDatabase.Location = new System.Drawing.Point(12, 180);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.TabIndex = 18;
            this.lblDatabase.Text = "Base de dados:";
            // 
            // txtDatabase
            // 
            this.txtDatabase.Location = new System.Drawing.Point(15, 196);
            this.txtDatabase.Name = "txtDatabase";
            this.txtDatabase.Size = new System.Drawing.Size(300, 20);
            this.txtDatabase.TabIndex = 4;
            // 
            // butOK
            // 
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new System.Drawing.Point(123, 226);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(93, 28);
            this.butOK.TabIndex = 5;
            this.butOK.Text = "&OK";
            this.butOK.UseVisualStyleBackColor = true;
            // 
            // butCancelar
            // 
            this.butCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancelar.Location = new System.Drawing.Point(222, 226);
            this.butCancelar.Name = "butCancelar";
            this.butCancelar.Size = new System.Drawing.Size(93, 28);
            this.butCancelar.TabIndex = 6;
            this.butCancelar.Text = "&Cancelar";
            this.butCancelar.UseVisualStyleBackColor = true;
            // 
            // frmTerminalIDIns
            // 
            this.AcceptButton = this.butOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.butCancelar;
            this.ClientSize = new System.Drawing.Size(330, 266);
            this.Controls.Add(this.lblTerminalID);
            this.Controls.Add(this.txtTerminalID);
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.lblLogin);
            this.Controls.Add(this.txtLogin);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblDatabase);
            this.Controls.Add(this.txtDatabase);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancelar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmTerminalIDIns";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Terminal";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
