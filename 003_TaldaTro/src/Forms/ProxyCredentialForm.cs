using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace TaldaTro.Forms
{
    /// <summary>
    /// Windows Forms window hosting the WPF ProxyInfo control, which closes this form itself.
    /// </summary>
    public class ProxyCredentialForm : Form
    {
        public ElementHost elementHost1;

        public ProxyCredentialForm()
        {
            elementHost1 = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = new TaldaTro.Controls.ProxyInfo()
            };
            Controls.Add(elementHost1);
            Text = "Proxy Credentials";
            ClientSize = new System.Drawing.Size(320, 230);
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
