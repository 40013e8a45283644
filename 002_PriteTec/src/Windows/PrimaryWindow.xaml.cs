/*
 * A main window that hides to a system-tray icon when closed, unless the MainVM in DataContext has
 * isClosingForRestart set. The tray menu's Open item, or a double-click on the icon, shows the
 * window again. Exit unhooks the hide-on-close handler, raises OnUploaderClosing, really closes
 * the window and hides the icon. BringToForeground restores a hidden or minimized window and
 * activates it.
 */
using PriteTec.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using UserControl = System.Windows.Controls.UserControl;

namespace PriteTec.Windows
{
    public partial class PrimaryWindow
    {
        /// <summary>
        /// One NotifyIcon lives as long as the window and is reconfigured each time the window
        /// hides.
        /// </summary>
        readonly NotifyIcon nIcon = new NotifyIcon();


        public delegate void VoidDelegate();

        /// <summary>
        /// Raised only from the tray Exit item, just before the window actually closes.
        /// </summary>
        public event VoidDelegate OnUploaderClosing;
        public PrimaryWindow()
        {
            InitializeComponent();
            this.Closing += PrimaryWindow_Closing;
        }

        private void PrimaryWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // During a restart the close is allowed to proceed, and no tray icon is shown.
                if ((DataContext as MainVM).isClosingForRestart) return;
                e.Cancel = true;
                this.Hide();
                nIcon.Icon = Properties.Resources.dalreto;
                nIcon.BalloonTipTitle = "Dalreto Desktop Companion";
                nIcon.BalloonTipText = "Dalreto Desktop Companion is running in the background.";
                nIcon.BalloonTipIcon = ToolTipIcon.Info;
                // The item labels must stay "Open" and "Exit", because
                // TrayIconContextMenu_ItemClicked picks the action by comparing the lowercased
                // text.
                ContextMenuStrip contextMenu = new ContextMenuStrip();
                contextMenu.Items.Add("Open");
                contextMenu.ItemClicked += TrayIconContextMenu_ItemClicked;
                nIcon.DoubleClick += nIcon_DoubleClick;
                contextMenu.Items.Add("Exit");

                nIcon.Visible = true;
                nIcon.ContextMenuStrip = contextMenu;
                // The argument is the balloon's display timeout in milliseconds.
                nIcon.ShowBalloonTip(300);
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        private void nIcon_DoubleClick(object sender, EventArgs e)
        {
            // Only visibility changes here, so a minimized window stays minimized, unlike in
            // BringToForeground.
            Visibility = Visibility.Visible;
        }


        private void TrayIconContextMenu_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            try
            {
                if (e.ClickedItem.Text.ToLower() == "open")
                {
                    Visibility = Visibility.Visible;
                }
                else if (e.ClickedItem.Text.ToLower() == "exit")
                {
                    // The handler is removed first; otherwise Close would be cancelled and the
                    // window hidden again.
                    this.Closing -= PrimaryWindow_Closing;
                    OnUploaderClosing?.Invoke();
                    this.Close();
                    // The icon is hidden after closing so it does not stay in the tray once the
                    // window is gone.
                    nIcon.Visible = false;
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }
        private void AddInsButton_Click(object sender, RoutedEventArgs e)
        {
            new EnableDisableAddIn { Owner = this }.ShowDialog();
        }

        public void BringToForeground()
        {
            try
            {
                if (this.WindowState == WindowState.Minimized || this.Visibility == Visibility.Hidden)
                {
                    this.Show();
                    this.WindowState = WindowState.Normal;
                }

                // According to some sources these steps gurantee that an app will be brought to foreground.
                this.Activate();
                // Setting Topmost and then clearing it lifts the window above the others without
                // leaving it pinned on top.
                this.Topmost = true;
                this.Topmost = false;
                this.Focus();
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }


    }
}
