using System;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using GalmeLix.Properties;

namespace GalmeLix
{
    /// <summary>
    /// Outlook's start class for the add-in. Outlook asks for the ribbon before Startup; Startup then
    /// joins the ribbon to Outlook's send and quit events, loads the saved upload state and starts
    /// the retry and clean-up timers.
    /// </summary>
    public class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        internal Application Application;
        private OutlookRibbon ribbon;

        public ThisAddIn(Application application)
        {
            Application = application;
            Globals.ThisAddIn = this;
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        private OutlookRibbon Ribbon
        {
            get { return ribbon ?? (ribbon = new OutlookRibbon()); }
        }

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return Ribbon;
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Helper.UiDispatcher = Dispatcher.CurrentDispatcher;
            Helper.ribbon = Ribbon;
            Ribbon.HideMailStatusWindow = Settings.Default.hideMailStatusWindow;
            Application.ItemSend += Ribbon.Application_ItemSend;
            // Outlook raises no Shutdown on exit, so the state files are written on Quit.
            ((ApplicationEvents_11_Event)Application).Quit += () => Ribbon.HitOnCloseClick(null);
            // Loaded before the retry timer starts, as SendFailedItems reads SavedNoteInfoList.
            Ribbon.LoadInternetFailedMailsBG();
            Ribbon.LoadAllSavedUploads();
            Helper.SendFailedItemsTimer();
            Helper.DeleteCopiedMailsTimer();
            if (Settings.Default.login_status)
            {
                ThreadPool.QueueUserWorkItem(Helper.CheckForUpdatesBG);
                Ribbon.FetchUserAndTagsBG(null, false);
            }
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            Ribbon.HitOnCloseClick(null);
        }
    }

    internal static class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
