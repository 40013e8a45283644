// Plain stand-in for the Office host: the VSTO base types a ThisAddIn start class derives from.
using System;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    /// <summary>The host raises Startup and Shutdown and asks the add-in for its ribbon before Startup.</summary>
    public abstract class AddInBase
    {
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public abstract class OutlookAddInBase : AddInBase
    {
    }
}
