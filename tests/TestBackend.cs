using System.Net;
using System.Net.Sockets;
using Backend;
using OfficeCommon;

namespace Tests
{
    /// <summary>
    /// Starts the backend replacement on a free 127.0.0.1 port and points OfficeConstants at it.
    /// </summary>
    static class TestBackend
    {
        public static Server Start(params string[] users)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new Server(port, users);
            server.Start();
            OfficeConstants.apiEndPointDomain = "http://127.0.0.1:" + port + "/";
            OfficeConstants.checkDomainUrl = OfficeConstants.apiEndPointDomain + "api/check_domain/";
            return server;
        }
    }
}
