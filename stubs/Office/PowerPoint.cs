// Plain stand-in for the Office host: the PowerPoint objects JalleDex reads (the active presentation and its custom properties).
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>The host's PowerPoint: keeps the open presentation it is given.</summary>
    public class Application
    {
        private Presentation activePresentation;

        /// <summary>Throws when no presentation is open, as PowerPoint does.</summary>
        public Presentation ActivePresentation
        {
            get
            {
                if (activePresentation == null)
                    throw new COMException("No presentation is open.");
                return activePresentation;
            }
            set { activePresentation = value; }
        }

        /// <summary>Null when no presentation is open in Protected View.</summary>
        public ProtectedViewWindow ActiveProtectedViewWindow { get; set; }
    }

    public class Presentation
    {
        public string Name { get; set; }
        /// <summary>The folder of the file; "" while unsaved.</summary>
        public string Path { get; set; } = "";
        public MsoTriState Saved { get; set; }
        public object CustomDocumentProperties { get; } = new DocumentProperties();

        public void Save()
        {
            Saved = MsoTriState.msoTrue;
        }
    }

    public class ProtectedViewWindow
    {
    }
}
