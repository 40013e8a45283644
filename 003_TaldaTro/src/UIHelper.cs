using System;
using System.Windows;

namespace TaldaTro
{
    /// <summary>
    /// Start-up and shutdown of the add-in's user interface.
    /// </summary>
    public static class UIHelper
    {
        private static bool prepared;

        public static void PrepareUI()
        {
            if (prepared)
                return;
            prepared = true;
            System.Windows.Forms.Application.EnableVisualStyles();
        }

        /// <summary>
        /// Ends the dispatcher of each open add-in window, so their STA threads finish.
        /// </summary>
        public static void Shutdown()
        {
            Window[] windows = { AddIn.loginWindow, AddIn.mailStatusWindow, AddIn.sendToDalretoWindow, AddIn.settingsWindow, AddIn.bulkSelectionInputWindow };
            foreach (Window window in windows)
            {
                try
                {
                    window?.Dispatcher.InvokeShutdown();
                }
                catch (Exception ex)
                {
                    Helper.LogExceptionOnSystem(Convert.ToString(ex));
                }
            }
        }
    }
}
