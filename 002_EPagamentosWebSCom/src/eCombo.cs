/*
 * Keeps the keys in mChaves parallel to Items, index for index, and rebuilds both whenever Lista
 * is set; Chave maps between the selected index and its key.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace EPagamentosWebSCom
{
    /// <summary>
    /// A ComboBox of keyed entries: Lista holds them as one string ("key;text|key;text|"),
    /// Chave is the key of the selected entry.
    /// </summary>
    public class eCombo : ComboBox
    {
        private string mLista = "";
        private List<string> mChaves = new List<string>();

        public static string Entry(string key, string text)
        {
            return string.Format("{0};{1}|", key, text);
        }

        public string Lista
        {
            get { return mLista; }
            set
            {
                mLista = value ?? "";
                Items.Clear();
                mChaves.Clear();
                // For example, "A;Alpha|B;Beta|" gives the keys A and B and the shown items Alpha
                // and Beta; an entry with no ';' is both key and text.
                foreach (string entry in mLista.Split(new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    int sep = entry.IndexOf(';');
                    mChaves.Add(sep < 0 ? entry : entry.Substring(0, sep));
                    Items.Add(sep < 0 ? entry : entry.Substring(sep + 1));
                }
            }
        }

        public string Chave
        {
            get { return SelectedIndex < 0 ? "" : mChaves[SelectedIndex]; }
            // An unknown key gives IndexOf -1, which clears the selection; with duplicate keys the
            // first one wins.
            set { SelectedIndex = mChaves.IndexOf(value ?? ""); }
        }
    }
}
