// Plain stand-in for the Office host: the COM add-in interface OneNote calls on TaldaTro.AddIn.
using System;

namespace Extensibility
{
    // The add-in only logs these; it names no value.
    public enum ext_ConnectMode
    {
    }

    public enum ext_DisconnectMode
    {
    }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}
