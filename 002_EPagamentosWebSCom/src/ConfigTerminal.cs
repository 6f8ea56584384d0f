/*
 * Holds one terminal's connection settings, which ServiceConfig reads from and writes to SQLite.
 */
namespace EPagamentosWebSCom
{
    public class ConfigTerminal
    {
        public string TerminalID = "";
        public string Server = "";
        public string Login = "";
        public string Password = "";
        public string Database = "";

    }
}
