using System;
using System.Windows.Forms;
using JalleDex.Properties;

namespace JalleDex.Forms
{
    /// <summary>
    /// Asks for the proxy user name and password; OK stores them (the password encrypted).
    /// </summary>
    public class ProxyCredentialForm : Form
    {
        readonly TextBox userNameTextBox = new TextBox { Left = 100, Top = 15, Width = 180 };
        readonly TextBox passwordTextBox = new TextBox { Left = 100, Top = 45, Width = 180, UseSystemPasswordChar = true };

        public ProxyCredentialForm()
        {
            Text = "Proxy Credentials";
            ClientSize = new System.Drawing.Size(300, 115);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            Button okButton = new Button { Text = "OK", Left = 124, Top = 80, DialogResult = DialogResult.OK };
            Button cancelButton = new Button { Text = "Cancel", Left = 205, Top = 80, DialogResult = DialogResult.Cancel };
            okButton.Click += OkButton_Click;
            Controls.AddRange(new Control[] {
                new Label { Text = "User name", Left = 10, Top = 18, Width = 85 }, userNameTextBox,
                new Label { Text = "Password", Left = 10, Top = 48, Width = 85 }, passwordTextBox,
                okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            try
            {
                Settings.Default.ProxyUsername = userNameTextBox.Text.Trim();
                Settings.Default.ProxyPassword = Helper.Encrypt(passwordTextBox.Text, Helper.encryptKey);
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
    }
}
