/*
 * A network peer that also serves TCP connections. Start launches a background thread that listens
 * on the configured port and runs one BeginAccept at a time, gated by an auto-reset event. Each
 * accepted socket becomes a NetConnection, unless the peer is already shut down. Incoming
 * discovery datagrams are decoded and queued as discovery requests, and each reply is sent through
 * a UDP socket used only for that reply. Shutdown stops the accept loop before the base shutdown.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace Cydato.Network {
    class NetServer : Peer {
        /// <summary>
        /// The thread, the gate and the abort flag are shared by the accept loop, AcceptHandler and
        /// StopConnectionServer.
        /// </summary>
        Thread connectionServerThread;
        EventWaitHandle connectionServerGate;
        bool abortConnectionServer;

        public NetServer( NetPeerConfiguration conf ) : base( conf ) {
        }

        public override void Start() {
            base.Start();
            InitConnectionServer();
        }
    
        public override void Shutdown( string message ) {
            StopConnectionServer();
            base.Shutdown( message );
        }

        
        /// <summary>
        /// Any failure to send is swallowed. The socket is always shut down and closed in finally,
        /// with a linger of up to one second.
        /// </summary>
        public void SendDiscoveryResponse( NetOutgoingMessage msg, IPEndPoint target ) {
            Socket worker = null;
            try {
                worker = new Socket( AddressFamily.InterNetwork, SocketType.Dgram,
                                     ProtocolType.Udp );
                byte[] dgram = msg.GetBytesToSend();
                worker.Connect( target );
                worker.Send( dgram );
            } catch( Exception ) {
            } finally {
                if( worker != null ) {
                    worker.Shutdown( SocketShutdown.Both );
                    worker.Close( 1 );
                }
            }
        }
        /// <summary>
        /// The payload is decoded as ASCII, using only the first len bytes of the buffer.
        /// </summary>
        protected override void DiscoveryMessageArrived(IPEndPoint sender, byte[] data, int len)
        {
            StringBuilder sb = new StringBuilder(len);
            sb.Append( Encoding.ASCII.GetString(data, 0, len) );

            string str = sb.ToString();
            NetIncomingMessage m = new NetIncomingMessage( sender,
                NetIncomingMessageType.DiscoveryRequest, str );
            QueueMessage( m );
        }

        private void InitConnectionServer() {
            connectionServerGate = new EventWaitHandle( true, EventResetMode.AutoReset );
            connectionServerThread = new Thread( ConnectionServerLoop );
            connectionServerThread.IsBackground = true; // In case Shutdown is never called.
            // Should this be a thread or just a periodic timer? It's more of a pain not to make it
            // a thread... probably only one to three connections at any given time.
            connectionServerThread.Start();
        }
        /// <summary>
        /// Sets the flag before signalling, so a loop blocked in WaitOne wakes up, sees the flag
        /// and closes the listener. Join waits at most 250 ms; after that, Shutdown goes on anyway.
        /// </summary>
        private void StopConnectionServer() {
            abortConnectionServer = true;
            connectionServerGate.Set();
            connectionServerThread.Join( 250 );
        }
        private void ConnectionServerLoop() {
            Socket serverSocket = new Socket( AddressFamily.InterNetwork,
                                              SocketType.Stream,
                                              ProtocolType.Tcp );
            IPEndPoint localConnect = new IPEndPoint( IPAddress.Any, Config.Port );
            serverSocket.Bind( localConnect );

            // A backlog of one pending connection.
            serverSocket.Listen( 1 );
            while( !abortConnectionServer ) {
                // Reset comes before BeginAccept so that a Set from a handler that finishes
                // quickly is not wiped out, which would leave the loop waiting forever.
                connectionServerGate.Reset();
                serverSocket.BeginAccept( new AsyncCallback( AcceptHandler ), serverSocket );
                connectionServerGate.WaitOne();
            }
            serverSocket.Close();
        }
        /// <summary>
        /// Every exception is swallowed, including the one EndAccept raises once the listener has
        /// been closed. The gate is always set at the end, so the loop either starts the next
        /// accept or notices the abort flag.
        /// </summary>
        private void AcceptHandler( IAsyncResult ar ) {
            try {
                // listenSocket receives data from the asynchronous operation
                Socket listenSocket = (Socket)ar.AsyncState;
                // Get the connection socket and complete the async call
                Socket workerSocket = listenSocket.EndAccept( ar );
                if( workerSocket != null ) {
                    if( IsShutdown ) {
                        workerSocket.Disconnect( false );
                    } else {
                        NetConnection c = new NetConnection( workerSocket, this );
                        AddConnection( c );
                    }
                }
            } catch { }
            // Reenable our loop
            connectionServerGate.Set();
        }
    }
}
