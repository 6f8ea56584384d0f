/*
 * Opens a fresh frmConfigura for each test after saving settings with a new service port, then
 * works it as a user would. Private controls are reached by reflection through Field, and buttons
 * are pressed through Click. Results are checked on the controls, in the messages list, and in
 * settings read back through a new ServiceConfig. Modal dialogs block PerformClick, so Click
 * relies on a UI-thread timer to answer them. A test that expects the terminal dialog must pass a
 * handler for it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EPagamentosWebSCom;
using EPagamentosWebSSCM;
using Xunit;

namespace EPagamentosWebS.Tests
{
    /// <summary>
    /// Drives frmConfigura under Xvfb; message boxes and the terminal dialog are answered from a
    /// timer while they are open.
    /// </summary>
    [Collection("env")]
    public class WindowTests : IDisposable
    {
        private readonly TestEnv env;
        private readonly frmConfigura form;
        /// <summary>
        /// Text of each answered message box, in the order the boxes appeared, gathered across all
        /// Click calls of one test.
        /// </summary>
        private readonly List<string> messages = new List<string>();
        private readonly int port;

        public WindowTests(TestEnv env)
        {
            this.env = env;
            port = TestEnv.FreePort();
            // xUnit builds this class anew for each test, so each test starts from the same saved
            // settings whatever an earlier test saved.
            env.SaveSettings(port, "c2VjcmV0");
            form = new frmConfigura();
            form.Show();
            // Lets the window's load and show events run before any test reads its controls.
            Pump(5);
        }

        public void Dispose()
        {
            // The exit-file test closes the window itself, so Close is only called on a live form;
            // Dispose runs either way.
            if (!form.IsDisposed) form.Close();
            form.Dispose();
        }

        private T Field<T>(string name, object owner = null)
        {
            owner = owner ?? form;
            // GetField returns null for an unknown name, which shows up here as a
            // NullReferenceException. The lookup uses the owner's runtime type, so dialogs of any
            // form class can be read.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static void Pump(int times)
        {
            for (int i = 0; i < times; i++)
            {
                Application.DoEvents();
                // Five rounds give roughly 100 ms of message processing, plus however long the
                // queued events take.
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Clicks a button of the window; a message box that opens is answered with answer, the
        /// terminal dialog is handed to dialog.
        /// </summary>
        private void Click(string button, DialogResult answer = DialogResult.OK, Action<Form> dialog = null)
        {
            // A WinForms timer ticks on the UI thread, so it keeps firing inside the modal loop
            // that PerformClick enters when the window opens a dialog.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Every visible form other than the main window is handled. ToList takes a
                    // copy because answering a form can close it and change OpenForms.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                    {
                        if (f is frmTerminalIDIns)
                        {
                            dialog(f);
                        }
                        else
                        {
                            // Any form that is not frmTerminalIDIns is expected to carry a private
                            // msgbox_text field. Its text is recorded before setting DialogResult
                            // closes the box.
                            messages.Add(Field<string>("msgbox_text", f));
                            f.DialogResult = answer;
                        }
                    }
                };
                timer.Start();
                // PerformClick returns only after every dialog the click opened has been answered;
                // the using block then disposes the timer.
                Field<Button>(button).PerformClick();
            }
            // Handles events queued by the closing dialogs before the test checks the window.
            Pump(3);
        }

        private void Refresh()
        {
            // Tests call this after changing fields or starting and stopping the service, so the
            // addresses and the button and panel states are recomputed.
            typeof(frmConfigura).GetMethod("RefreshServiceStatus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        }

        [Fact]
        public void Open_ShowsTheSettingsTerminalsAndAddresses_AndMovesBetweenFields()
        {
            Assert.Contains("(v20240101)", form.Text);
            Assert.Equal("pagamentos.example", Field<TextBox>("txtHostName").Text);
            Assert.Equal(port, (int)Field<NumericUpDown>("eintServerPort").Value);
            Assert.Equal("", Field<eCombo>("eselSSLCert").Chave);
            Assert.Equal(TestEnv.TerminalID, Field<eListView>("lvwTerminais").getColumnValue(0, "TerminalID", false));
            // With no certificate chosen, the addresses use http and keep the saved port in the
            // host part.
            Assert.Equal(string.Format("http://pagamentos.example:{0}/ECallBackService/sgwcallback", port), Field<TextBox>("txtWebHook").Text);
            Assert.StartsWith(string.Format("http://pagamentos.example:{0}/ECallBackService/iftp_callback?chave=", port), Field<TextBox>("txtWebHookIFTP").Text);
            Assert.True(Field<Button>("butStart").Enabled);
            Assert.False(Field<Button>("butStop").Enabled);
            Assert.True(Field<Panel>("panControls").Enabled);

            MethodInfo keyPress = typeof(frmConfigura).GetMethod("frmConfigura_KeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
            Field<TextBox>("txtHostName").Focus();
            // Enter moves focus forward from the host name to the port box, and Escape moves it
            // back.
            keyPress.Invoke(form, new object[] { form, new KeyPressEventArgs((char)Keys.Enter) });
            Assert.Same(Field<NumericUpDown>("eintServerPort"), form.ActiveControl);
            keyPress.Invoke(form, new object[] { form, new KeyPressEventArgs((char)Keys.Escape) });
            Assert.Same(Field<TextBox>("txtHostName"), form.ActiveControl);

            // Switching tabs moves focus to a control of the new tab: the terminal list on the
            // second tab, txtJalridorURL on the first.
            Field<eTabControl>("tabMain").SelectedIndex = 1;
            Pump(3);
            Assert.Same(Field<eListView>("lvwTerminais"), form.ActiveControl);
            Field<eTabControl>("tabMain").SelectedIndex = 0;
            Pump(3);
            Assert.Same(Field<TextBox>("txtJalridorURL"), form.ActiveControl);
        }

        [Fact]
        public void Addresses_FollowHostPortAndCertificate()
        {
            Field<TextBox>("txtHostName").Text = "pay.example";
            // Port 80 with no certificate is the http default, so it is left out of the address.
            Field<NumericUpDown>("eintServerPort").Value = 80;
            Refresh();
            Assert.Equal("http://pay.example/ECallBackService/sgwcallback", Field<TextBox>("txtWebHook").Text);

            eCombo cert = Field<eCombo>("eselSSLCert");
            // The certificate must be in Lista before Chave can select it. Once a certificate is
            // chosen, the scheme switches to https.
            cert.Lista = cert.Lista + eCombo.Entry("0A1B", "CN=pay.example");
            cert.Chave = "0A1B";
            // 443 is the https default and is dropped, while 8443 below stays in the address.
            Field<NumericUpDown>("eintServerPort").Value = 443;
            Refresh();
            Assert.Equal("https://pay.example/ECallBackService/sgwcallback", Field<TextBox>("txtWebHook").Text);
            Assert.StartsWith("https://pay.example/ECallBackService/iftp_callback?chave=", Field<TextBox>("txtWebHookIFTP").Text);

            Field<NumericUpDown>("eintServerPort").Value = 8443;
            Refresh();
            Assert.Equal("https://pay.example:8443/ECallBackService/sgwcallback", Field<TextBox>("txtWebHook").Text);
        }

        [Fact]
        public void Gravar_ChecksTheFieldsAndTheConnection_ThenSavesWithPasswordsEncrypted()
        {
            Field<TextBox>("txtServer").Text = "";
            // Three failing saves come first. An empty server gives one message, a wrong password
            // gives two (the Login failed text and the form's own), and an empty key gives one, so
            // messages holds 4 entries.
            Click("butGravar");
            Field<TextBox>("txtServer").Text = env.Server;
            Field<TextBox>("txtPassword").Text = "wrong";
            Click("butGravar");
            Field<TextBox>("txtPassword").Text = TestEnv.Password;
            Field<TextBox>("txtSecret").Text = "";
            Click("butGravar");
            Assert.Equal(new[] { "Tem que preencher o SQL Server" }, messages.Take(1));
            Assert.Contains("Login failed", messages[1]);
            Assert.Equal("Não foi possível efectuar uma ligação com sucesso com os dados introduzidos!", messages[2]);
            Assert.StartsWith("Tem que preencher a chave", messages[3]);
            Assert.Equal(4, messages.Count);
            // None of the failed saves wrote the file, so it still holds the secret from
            // SaveSettings.
            Assert.Equal("c2VjcmV0", new ServiceConfig().Secret);

            Field<TextBox>("txtSecret").Text = "bmV3";
            Field<NumericUpDown>("eintServerPort").Value = 9100;
            Click("butGravar");

            // The valid save adds no message, so the count stays at 4.
            Assert.Equal(4, messages.Count);
            ServiceConfig saved = new ServiceConfig();
            Assert.Equal("bmV3", saved.Secret);
            Assert.Equal(9100, saved.ServerPort);
            // ServiceConfig hands passwords back in plain text. The SQLite file checked below
            // holds them Blowfish-encrypted with MainMod.benc, in both Configura and
            // ConfiguraTerminais.
            Assert.Equal(TestEnv.Password, saved.Password);
            Assert.Equal(TestEnv.Password, saved.Terminais.Single().Password);
            using (SQLiteConnection file = new SQLiteConnection(MainMod.getSQLiteConnectionstr(saved.ConfigPath)))
            {
                file.Open();
                Assert.Equal(MainMod.BlowfishEncrypt(TestEnv.Password, MainMod.benc), new SQLiteCommand("SELECT Password FROM ConfiguraTerminais", file).ExecuteScalar());
                Assert.Equal(MainMod.BlowfishEncrypt(TestEnv.Password, MainMod.benc), new SQLiteCommand("SELECT Password FROM Configura", file).ExecuteScalar());
            }
        }

        private static Action<Form> Fill(string terminalID, string database)
        {
            return f =>
            {
                // A null terminalID leaves the dialog's own ID untouched. The password is derived
                // from the database name, so TERM2002 gives pw-TERM2002.
                if (terminalID != null) ((TextBox)f.Controls["txtTerminalID"]).Text = terminalID;
                ((TextBox)f.Controls["txtDatabase"]).Text = database;
                ((TextBox)f.Controls["txtPassword"]).Text = "pw-" + database;
                // Setting DialogResult closes the modal dialog and hands OK back to the window.
                f.DialogResult = DialogResult.OK;
            };
        }

        [Fact]
        public void Adicionar_AddsATerminal_ThatGravarSaves()
        {
            Field<eTabControl>("tabMain").SelectedIndex = 1;
            // Adding only changes the list. butGravar then writes it, and a fresh ServiceConfig
            // shows the terminal with its database and password.
            Click("butAdicionarTerm", dialog: Fill("2002", "TERM2002"));
            Click("butGravar");

            ConfigTerminal added = new ServiceConfig().Terminais.Single(t => t.TerminalID == "2002");
            Assert.Equal("TERM2002", added.Database);
            Assert.Equal("pw-TERM2002", added.Password);
        }

        [Fact]
        public void Alterar_NeedsASelectedRow_ThenChangesIt()
        {
            eListView list = Field<eListView>("lvwTerminais");
            Field<eTabControl>("tabMain").SelectedIndex = 1;
            string shownServer = null;
            // With no row selected the dialog never opens, so the handler does not run and
            // shownServer stays null.
            Click("butAlterarTerm", dialog: f => { shownServer = "opened"; f.DialogResult = DialogResult.Cancel; });
            Assert.Null(shownServer);

            list.setSelectedItem(0);
            // With row 0 selected, the dialog opens filled from that row. It shows the server
            // written by SaveSettings before Fill replaces the ID, database and password.
            Click("butAlterarTerm", dialog: f => { shownServer = f.Controls["txtServer"].Text; Fill("1003", "TERM1003")(f); });

            Assert.Equal(env.Server, shownServer);
            // The row is changed in place rather than added. One item remains, its Password column
            // holds encrypted text, and its Name follows the new TerminalID.
            Assert.Single(list.Items);
            Assert.Equal("TERM1003", list.getColumnValue(0, "Database", false));
            Assert.Equal("pw-TERM1003", MainMod.BlowfishDecrypt(list.getColumnValue(0, "Password", false).ToString(), MainMod.benc));
            Assert.Equal("1003", list.Items[0].Name);
        }

        [Fact]
        public void Eliminar_RemovesTheSelectedTerminal_OnlyAfterYes()
        {
            eListView list = Field<eListView>("lvwTerminais");
            Field<eTabControl>("tabMain").SelectedIndex = 1;
            list.setSelectedItem(0);
            // Each click opens one confirmation box, which gives the count of 2 checked below. No
            // keeps the row and Yes removes it.
            Click("butEliminarTerm", DialogResult.No);
            Assert.Single(list.Items);

            Click("butEliminarTerm", DialogResult.Yes);
            Assert.Empty(list.Items);
            Assert.Equal(2, messages.Count);
        }

        [Fact]
        public void IniciarAndParar_StartAndStopTheService()
        {
            try
            {
                Click("butStart");
                // Polls up to 50 times at 200 ms, about 10 seconds. Refresh re-reads the service
                // status into the buttons on each pass.
                for (int i = 0; i < 50 && !Field<Button>("butStop").Enabled; i++) { Thread.Sleep(200); Refresh(); }
                Assert.True(Field<Button>("butStop").Enabled);
                Assert.False(Field<Button>("butStart").Enabled);
                // While the service runs, the settings panel is disabled.
                Assert.False(Field<Panel>("panControls").Enabled);
                using (WebClient wc = new WebClient())
                {
                    // The running service answers this HTTP GET on the saved port. A check for
                    // transaction NONE on the test terminal comes back with "pago":false.
                    Assert.Contains("\"pago\":false", wc.DownloadString(string.Format("http://localhost:{0}/ECallBackService/sgwchecktransaction/NONE/{1}", port, TestEnv.TerminalID)));
                }
            }
            finally
            {
                // Stopping in finally means a failed assertion does not leave the service running
                // on this port.
                Click("butStop");
            }
            // The same 10-second poll waits for the stop to show on the buttons.
            for (int i = 0; i < 50 && !Field<Button>("butStart").Enabled; i++) { Thread.Sleep(200); Refresh(); }
            Assert.True(Field<Button>("butStart").Enabled);
            Assert.True(Field<Panel>("panControls").Enabled);
        }

        [Fact]
        public void ExitRequestFile_ClosesTheWindowAndIsDeleted()
        {
            string exitFile = Path.Combine(MainMod.getConfigPath("EPagamentosWebS"), MainMod.SCMExitFileName);
            // Writing the exit file in the EPagamentosWebS config folder makes the open window
            // close. The loop waits up to 50 rounds of Pump(5), about 5 seconds.
            File.WriteAllText(exitFile, "");
            for (int i = 0; i < 50 && !form.IsDisposed && form.Visible; i++) Pump(5);

            // The window both hides and deletes the request file.
            Assert.False(form.Visible);
            Assert.False(File.Exists(exitFile));
        }
    }
}
