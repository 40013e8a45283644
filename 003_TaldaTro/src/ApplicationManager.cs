using System;

namespace OneNoteSelectedText
{
    /// <summary>
    /// Gives the OneNote Application that OneNote passed to AddIn.OnConnection. The host owns that
    /// object, so Dispose leaves it alone.
    /// </summary>
    public class ApplicationManager : IDisposable
    {
        internal static Microsoft.Office.Interop.OneNote.Application HostApplication;

        public Microsoft.Office.Interop.OneNote.Application Application
        {
            get { return HostApplication; }
        }

        public void Dispose()
        {
        }
    }
}
