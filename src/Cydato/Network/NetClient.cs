/*
 * Client side of the network layer: Connect opens a TCP connection to a host and registers it with
 * the base peer, and DiscoverLocalPeers sends a UDP discovery string. Replies reaching the
 * inherited discovery listener are queued as DiscoveryResponse messages for ReadMessage.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace Cydato.Network;

/// <summary>
///     represents a client who connects via the network
/// </summary>
internal class NetClient : Peer
{
    public NetClient(NetPeerConfiguration conf)
        : base(conf)
    {
    }

    public override void Start()
    {
        base.Start();
    }

    // Shutdown the client udp listener thread and close the socket
    public override void Shutdown(string message)
    {
        // The base shutdown runs first, disconnecting connections and stopping the listener; the
        // discovery sender socket is closed after it.
        base.Shutdown(message);
        if (discoverySender != null)
        {
            discoverySender.Close();
        }
    }

    // connects to a host
    public NetConnection Connect(IPEndPoint host)
    {
        // The local end is bound to Config.Port on every interface. Any failure closes the socket
        // and returns null; on success the connection is registered so the base Shutdown
        // disconnects it.
        Socket connectedSocket = null;
        Socket conns = null;
        try
        {
            conns = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var localEp = new IPEndPoint(IPAddress.Any, Config.Port);
            conns.Bind(localEp);
            conns.Connect(host);
            connectedSocket = conns;
        }
        catch (System.Exception)
        {
            if (conns != null)
                conns.Close();
        }

        if (connectedSocket == null)
            return null;
        var retVal = new NetConnection(connectedSocket, this);

        AddConnection(retVal);

        return retVal;
    }

    private Socket discoverySender;

    /// <summary>
    /// access the network by udp broadcast
    /// </summary>
    public void DiscoverLocalPeers(int port, IPAddress hostIP, string discoveryString)
    {
        try
        {
            // The sender is reused while it reports being connected and recreated otherwise. A
            // null hostIP sends to the broadcast address; every exception is swallowed, so a
            // failed send goes unreported.
            if (discoverySender == null)
            {
                discoverySender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            }
            else if (!discoverySender.Connected)
            {
                discoverySender.Close();
                discoverySender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            }

            var data = Encoding.ASCII.GetBytes(discoveryString);

            if (hostIP == null)
                hostIP = IPAddress.Broadcast;
            discoverySender.EnableBroadcast = true;
            discoverySender.Connect(new IPEndPoint(hostIP, port));

            discoverySender.Send(data);
        }
        catch (System.Exception)
        {
        }
    }

    #region processing of received messages

    /// <summary>
    /// Overrides the base hook to turn each received datagram into a queued message.
    /// </summary>
    protected override void DiscoveryMessageArrived(IPEndPoint sender, byte[] data, int len)
    {
        var msg = new NetIncomingMessage(sender, NetIncomingMessageType.DiscoveryResponse, data, len);
        QueueMessage(msg);
    }

    #endregion
}
