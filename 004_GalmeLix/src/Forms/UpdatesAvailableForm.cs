using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace GalmeLix.Forms
{
    /// <summary>
    /// Windows Forms window hosting the WPF UpdatesAvailableWPFUserControl, which closes this form itself.
    /// </summary>
    public class UpdatesAvailableForm : Form
    {
        public ElementHost elementHost1;

        public UpdatesAvailableForm()
        {
            elementHost1 = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = new GalmeLix.User_Controls.UpdatesAvailableWPFUserControl()
            };
            Controls.Add(elementHost1);
            Text = "Dalreto Updates";
            ClientSize = new System.Drawing.Size(420, 200);
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
