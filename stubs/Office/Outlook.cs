// Plain stand-in for the Office host: the Outlook objects GalmeLix uses (session, folders, mails, attachments, send and quit events).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders
    {
        olFolderInbox = 6
    }

    public enum OlSaveAsType
    {
        olMSG = 3
    }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

    public delegate void ApplicationEvents_11_QuitEventHandler();

    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        event ApplicationEvents_11_QuitEventHandler Quit;
    }

    /// <summary>The host's Outlook: keeps the session and the handlers it is given. No window is open.</summary>
    public class Application : ApplicationEvents_11_Event
    {
        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        public event ApplicationEvents_11_QuitEventHandler Quit;

        public NameSpace Session { get; set; }

        public NameSpace GetNamespace(string Type)
        {
            return Session;
        }

        public Explorer ActiveExplorer()
        {
            return null;
        }

        public Inspector ActiveInspector()
        {
            return null;
        }
    }

    public interface NameSpace
    {
        Folders Folders { get; }
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        object GetItemFromID(string EntryIDItem, object EntryIDStore);
        object OpenSharedItem(string Path);
    }

    public interface MAPIFolder
    {
        Folders Folders { get; }
        string StoreID { get; }
    }

    public interface Folder : MAPIFolder
    {
    }

    public interface Folders : IEnumerable
    {
        int Count { get; }
        MAPIFolder this[object Index] { get; }
        MAPIFolder Add(string Name, object Type = null);
    }

    public interface Explorer
    {
        IEnumerable Selection { get; }
    }

    public interface Inspector
    {
        object CurrentItem { get; }
    }

    /// <summary>A mail: keeps what is set on it. Saving is the host's work; the stand-in writes nothing.</summary>
    public class MailItem
    {
        public string Subject { get; set; }
        public string HTMLBody { get; set; }
        public string EntryID { get; set; }
        public DateTime CreationTime { get; set; }
        public Attachments Attachments { get; } = new Attachments();

        public void SaveAs(string Path, object Type)
        {
        }

        public void Save()
        {
        }
    }

    /// <summary>A mail's attachments, numbered from 1 as in Outlook.</summary>
    public class Attachments
    {
        private readonly List<Attachment> items = new List<Attachment>();

        public int Count
        {
            get { return items.Count; }
        }

        public Attachment this[object Index]
        {
            get { return items[Convert.ToInt32(Index) - 1]; }
        }

        public Attachment Add(Attachment attachment)
        {
            items.Add(attachment);
            return attachment;
        }
    }

    /// <summary>An attachment: keeps what is set on it; SaveAsFile writes its Content, if any, as Outlook writes the file.</summary>
    public class Attachment
    {
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public byte[] Content { get; set; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

        public void SaveAsFile(string Path)
        {
            if (Content != null)
                System.IO.File.WriteAllBytes(Path, Content);
        }
    }

    /// <summary>MAPI properties by schema name; an absent one throws, as in Outlook.</summary>
    public class PropertyAccessor
    {
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public object GetProperty(string SchemaName)
        {
            return Properties[SchemaName];
        }
    }
}
