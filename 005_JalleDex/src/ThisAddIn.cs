using System;
using System.Windows.Threading;
using Microsoft.Office.Core;

namespace JalleDex
{
    internal static class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }

    /// <summary>
    /// The add-in's start. PowerPoint creates it, sets Application, asks it for the ribbon and then
    /// raises Startup; Shutdown comes when PowerPoint unloads it.
    /// </summary>
    public partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        /// <summary>
        /// The dispatcher of PowerPoint's UI thread, taken at Startup.
        /// </summary>
        internal static Dispatcher UiDispatcher;
        internal Microsoft.Office.Interop.PowerPoint.Application Application;

        public ThisAddIn()
        {
            Globals.ThisAddIn = this;
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            Helper.ribbon = new PowerPointRibbon();
            return Helper.ribbon;
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            UiDispatcher = Dispatcher.CurrentDispatcher;
            Helper.ribbon.LoadFailedNotesFromDisc();
            Helper.ribbon.LoadAllSavedUploads();
            Helper.SendFailedItemsTimer();
            // Checks for an update, then fills the user, tag and category lists the windows need.
            if (Properties.Settings.Default.login_status)
                Helper.PostLogin();
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            Helper.aTimer?.Stop();
            Helper.ribbon.SaveFailedNotesToDisc();
            Helper.ribbon.SaveAllUploadsToDisc();
        }
    }
}
