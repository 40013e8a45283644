using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace GalmeLix.Forms
{
    /// <summary>
    /// Windows Forms window hosting the WPF ProxyURLInfo control, which closes this form itself.
    /// </summary>
    public class ProxyURLForm : Form
    {
        public ElementHost elementHost1;

        public ProxyURLForm()
        {
            elementHost1 = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = new GalmeLix.Controls.ProxyURLInfo()
            };
            Controls.Add(elementHost1);
            Text = "Proxy Settings";
            ClientSize = new System.Drawing.Size(420, 300);
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
