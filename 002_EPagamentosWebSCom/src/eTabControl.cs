using System.Windows.Forms;

namespace EPagamentosWebSCom
{
    /// <summary>
    /// A TabControl that numbers its pages in Tag (0, 1, ...) as they are added.
    /// </summary>
    public class eTabControl : TabControl
    {
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            e.Control.Tag = Controls.IndexOf(e.Control);
        }
    }
}
