/*
 * Shared base of the network peers: it keeps a queue of incoming messages, a list of live
 * connections and a UDP discovery listener on Config.Port. Connections and the discovery thread
 * push messages with QueueMessage while the game polls ReadMessage, so both collections are
 * locked. Start opens the listener; Shutdown stops it, disconnects every connection and drops
 * queued messages, after which new messages and connections are refused.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

namespace Cydato.Network;

/// <summary>
///     Base class for NetServer and NetClient
/// </summary>
internal class Peer
{
    public Peer(NetPeerConfiguration conf)
    {
        Config = conf;
    }

    public bool IsShutdown { get; protected set; }
    protected Socket discoveryListener;
    private Queue<NetIncomingMessage> messageQueue = new();
    private List<NetConnection> connectionList = new();
    private Thread discoveryServiceThread;
    private EventWaitHandle discoveryGate;
    private bool abortDiscoveryListener;

    protected NetPeerConfiguration Config;

    // by default, starts the DiscoveryListener
    public virtual void Start()
    {
        InitDiscoveryServer();
    }

    // clears the message queue and disconnects from all the connections with a disconnect message
    public virtual void Shutdown(string message)
    {
        // The flag is set first so QueueMessage and AddConnection reject anything arriving during
        // teardown. Setting the gate with the abort flag raised lets the loop exit; the join waits
        // at most 500 ms and the socket close allows one second.
        IsShutdown = true;
        if (discoveryListener != null)
        {
            abortDiscoveryListener = true;
            discoveryGate.Set();
            discoveryServiceThread.Join(500);
            discoveryListener.Close(1);
        }

        lock (connectionList)
        {
            foreach (var conn in connectionList)
            {
                conn.Disconnect(message);
            }
            connectionList.Clear();
        }

        lock (messageQueue)
        {
            messageQueue.Clear();
        }
    }

    public virtual NetOutgoingMessage CreateMessage()
    {
        return new NetOutgoingMessage();
    }

    /// <summary>
    /// Non-blocking: returns null when the queue is empty.
    /// </summary>
    public NetIncomingMessage ReadMessage()
    {
        NetIncomingMessage retVal = null;
        lock (messageQueue)
        {
            if (messageQueue.Count > 0)
                retVal = messageQueue.Dequeue();
        }
        return retVal;
    }

    // do nothing for now
    public void Recycle(NetIncomingMessage msg)
    {
    }

    public void SendMessage(NetOutgoingMessage msg, NetConnection conc, NetDeliveryMethod method, int channel)
    {
        // The payload is wrapped by PacketProtocol; the list overload wraps once and sends the
        // same packet to each connection.
        var packet = PacketProtocol.WrapMessage(msg.GetBytesToSend());
        conc.SendRaw(packet);
    }

    public void SendMessage(NetOutgoingMessage msg, NetConnection conc, NetDeliveryMethod method)
    {
        SendMessage(msg, conc, method, 0);
    }

    public void SendMessage(NetOutgoingMessage msg, List<NetConnection> concs, NetDeliveryMethod method, int channel)
    {
        var packet = PacketProtocol.WrapMessage(msg.GetBytesToSend());
        foreach (var conc in concs)
        {
            conc.SendRaw(packet);
        }
    }

    // called by NetConnections when dispatching messages
    public void QueueMessage(NetIncomingMessage newMes)
    {
        if (IsShutdown)
            return;
        lock (messageQueue)
        {
            messageQueue.Enqueue(newMes);
        }
    }

    // called by NetClient and NetServer to allow us to disconnect
    // all connections
    protected void AddConnection(NetConnection con)
    {
        // A connection added after shutdown is disconnected at once rather than tracked.
        if (IsShutdown)
        {
            con.Disconnect("");
        }
        else
        {
            lock (connectionList)
            {
                connectionList.Add(con);
            }
        }
    }

    protected void RemoveConnection(NetConnection con)
    {
        lock (connectionList)
        {
            connectionList.Remove(con);
        }
    }

    /// <summary>
    /// Init server for local discovery
    /// </summary>
    protected void InitDiscoveryServer()
    {
        // The listener is bound to Config.Port on every interface; the gate starts signaled and
        // auto-resetting, and the thread is a background thread so it does not keep the process
        // alive.
        discoveryListener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var localEp = new IPEndPoint(IPAddress.Any, Config.Port);
        discoveryListener.Bind(localEp);

        // listen for and reply to discovery messages
        discoveryGate = new EventWaitHandle(true, EventResetMode.AutoReset);

        discoveryServiceThread = new Thread(DiscoveryLoop);
        discoveryServiceThread.IsBackground = true; // In case Shutdown is never called.
        discoveryServiceThread.Start();
    }

    private void DiscoveryLoop()
    {
        var ep = new IPEndPoint(IPAddress.Any, Config.Port);
        EndPoint receivedFromEp = ep;

        while (!abortDiscoveryListener)
        {
            // One receive is outstanding at a time: the gate is reset, an asynchronous receive
            // into a fresh 2048-byte buffer is started, and the loop waits until the handler sets
            // the gate.
            discoveryGate.Reset();

            var state = new StateObject(discoveryListener, 2048);
            discoveryListener.BeginReceiveFrom(state.buffer, 0, state.buffer.Length, SocketFlags.None, ref receivedFromEp, DiscoveryRequestHandler, state);
            discoveryGate.WaitOne();
        }
    }

    private void DiscoveryRequestHandler(IAsyncResult ar)
    {
        // Any exception, such as the one raised when Shutdown closes the socket, is swallowed; the
        // gate is set in every case so the loop either starts the next receive or sees the abort
        // flag.
        try
        {
            var so = (StateObject)ar.AsyncState;
            var s = so.socket;

            IPEndPoint receivedFrom = new IPEndPoint(IPAddress.Any, 0);
            EndPoint epFrom = receivedFrom;
            var len = s.EndReceiveFrom(ar, ref epFrom);
            // Empty datagrams are ignored; others go to the overridable hook with the received
            // length.
            if (len > 0)
            {
                var senderEp = (IPEndPoint)epFrom;
                DiscoveryMessageArrived(senderEp, so.buffer, len);
            }
        }
        catch
        {
        }

        discoveryGate.Set();
    }

    protected virtual void DiscoveryMessageArrived(IPEndPoint sender, byte[] data, int len)
    {
        // nothing
    }

    /// <summary>
    /// Carries the socket and receive buffer to the asynchronous callback.
    /// </summary>
    protected class StateObject
    {
        public readonly Socket socket;
        public readonly byte[] buffer;
        public int bufferPos;

        public StateObject(Socket s, int bufferSize)
        {
            socket = s;
            buffer = new byte[bufferSize];
        }
    }
}
