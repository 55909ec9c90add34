using System;
using System.Net;
using System.Net.Sockets;

namespace WelreLor
{
    /// <summary>
    /// Accepts gateway nodes on Globals.GatewayPort; each node is handed on as a port once its
    /// greeting has been handled.
    /// </summary>
    public class TORLERIOGateway
    {
        private TcpListener listener;
        public event EventHandler<TORLERIOConnection> NodeConnected;

        public void Start(IPAddress address)
        {
            listener = new TcpListener(address, Globals.GatewayPort);
            listener.Start();
            listener.BeginAcceptTcpClient(Accept, null);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept(IAsyncResult result)
        {
            TcpClient client;
            try { client = listener.EndAcceptTcpClient(result); } catch (Exception) { return; } // stopped
            listener.BeginAcceptTcpClient(Accept, null);
            TORLERIOConnection node = new TORLERIOConnection(client);
            node.Connect(node, (s, e) => NodeConnected?.Invoke(this, node));
        }
    }
}
