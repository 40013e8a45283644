// Plain stand-in for the Office host: the OneNote objects TaldaTro reads (current window, hierarchy and page XML, publishing).
using System.Collections.Generic;

namespace Microsoft.Office.Interop.OneNote
{
    public enum HierarchyScope
    {
        hsSelf = 0,
        hsPages = 4
    }

    public enum PageInfo
    {
        piBasic = 0
    }

    public enum PublishFormat
    {
        pfPDF = 3
    }

    /// <summary>The host's OneNote: hands out the hierarchy and page XML it holds, by node id.</summary>
    public class Application
    {
        public Windows Windows { get; } = new Windows();

        /// <summary>Hierarchy XML by notebook, section group or section id.</summary>
        public Dictionary<string, string> Hierarchy { get; } = new Dictionary<string, string>();

        /// <summary>Page XML by page id.</summary>
        public Dictionary<string, string> PageContent { get; } = new Dictionary<string, string>();

        public void GetHierarchy(string bstrStartNodeID, HierarchyScope hsScope, out string pbstrHierarchyXmlOut)
        {
            pbstrHierarchyXmlOut = Hierarchy[bstrStartNodeID];
        }

        public void GetPageContent(string bstrPageID, out string pbstrPageXmlOut, PageInfo pageInfoToExport = PageInfo.piBasic)
        {
            pbstrPageXmlOut = PageContent[bstrPageID];
        }

        /// <summary>The host writes the page as a file here; the stand-in writes nothing.</summary>
        public void Publish(string bstrHierarchyID, string bstrTargetFilePath, PublishFormat pfPublishFormat)
        {
        }
    }

    public class Windows
    {
        public Window CurrentWindow { get; } = new Window();
    }

    public class Window
    {
        public string CurrentNotebookId { get; set; }
        public string CurrentSectionGroupId { get; set; }
        public string CurrentSectionId { get; set; }
    }
}
