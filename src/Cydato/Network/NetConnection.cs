using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cydato.Network
{
	/// <summary>
	/// A connection to one remote peer; receives data on its own thread and queues complete messages with the owner.
	/// </summary>
	internal class NetConnection
	{
		public readonly IPEndPoint RemoteEndpoint;						// remote endpoint this NetConnection is dealing with

		private Thread listeneryServiceThread;
		private EventWaitHandle listenerGate;
			
		private bool abortListener;
		
		private PacketProtocol packetHandler;

		//   Internal stuff
		private Socket socket;
		private Peer owner;

		/// <summary>
		/// The socket has to be connected, because RemoteEndPoint is read from it; the receive
		/// thread starts before the constructor returns.
		/// </summary>
		public NetConnection(Socket sock, Peer owner)
		{
			socket = sock;
			this.owner = owner;
			RemoteEndpoint = (IPEndPoint)sock.RemoteEndPoint;

			// Reassembles complete messages from the stream; 20000000 is the limit handed to
			// PacketProtocol.
			packetHandler = new PacketProtocol(20000000);		// taking care of chopping packets up into more manageable chunks
			packetHandler.MessageArrived = MessageReceived;
				
				
			InitRecieveLoop();
		}

		public NetConnectionStatus Status
		{
			get
			{
				if (socket == null)
					return NetConnectionStatus.Disconnected;

				if (socket.Connected)
					return NetConnectionStatus.Connected;

				return NetConnectionStatus.Disconnected;
			}
		}

		/// <summary>
		/// Disconnect from the remote host
		/// </summary>
		public void Disconnect(string mes)
		{
			try
			{
				Shutdown(true);
			}
			catch
			{
			}
		}

	
		/// <summary>
		/// Send bytes to remote end
		/// </summary>
		public void SendRaw(byte[] bytes)
		{
			if (socket != null && socket.Connected)
				socket.Send(bytes);
		}

		/// <summary>
		/// Join waits at most 250 ms, so a receive thread that is still blocked can outlive the
		/// shutdown.
		/// </summary>
		private void Shutdown(bool endServiceThread)
		{
			if (endServiceThread)
			{
				abortListener = true;
				listenerGate.Set();							// open gate so that waiting thread can fall through

				listeneryServiceThread.Join(250);
			}
				
			if (socket != null)
			{
				if (socket.Connected)
				{
					socket.Disconnect(false);
					socket.Shutdown(SocketShutdown.Both);
				}

				socket.Close(1);
				socket = null;
			}
		}

	
		protected void InitRecieveLoop()
		{
			// An AutoReset gate that starts signalled; the loop resets it before each receive and
			// then waits until the receive handler or Shutdown sets it.
			listenerGate = new EventWaitHandle(true, EventResetMode.AutoReset);
			listeneryServiceThread = new Thread(RecieveLoop);
			listeneryServiceThread.IsBackground = true; // In case Shutdown is never called.
			listeneryServiceThread.Start();
		}

		private void RecieveLoop()
		{
			try
			{
				while (true)
				{
					if (abortListener)	// thread check variable .. this comes in handy when the thread.abort never seems to kill the thread...
						break;

					if (socket == null || !socket.Connected)
						break;

					// The gate is closed before BeginReceive, so a receive that completes at once
					// still sets it after the reset and WaitOne does not hang.
					listenerGate.Reset();					// closes the turnstile

					// set up async receive and handler
					byte[] buffer = new byte[2048];
					socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, DiscoveryRequestHandler, buffer);

					// wait here until something is received, time-out, or thread is aborted
					listenerGate.WaitOne();
				}
			}
			catch
			{
				//                   this is perfectly normal and even often intentional (Disconnect() method)

				if (socket != null && socket.Connected)
					Shutdown(false);
			}
		}

		private void DiscoveryRequestHandler(IAsyncResult ar)
		{
			try
			{
				byte[] buffer = (byte[])ar.AsyncState;
				// Zero bytes means the remote end closed; nothing is passed on, and the loop is
				// told to stop.
				int bytesReceived = socket.EndReceive(ar);

				if (bytesReceived > 0)
				{
					packetHandler.DataReceived(buffer, bytesReceived);		// message will only be forwarded to client if your full message is there and not only a partial one...
				}
				else
				{
					abortListener = true;
				}
			}
			catch
			{ }

			// This runs even after a failure so the loop wakes up and checks abortListener and the
			// connection again.
			listenerGate.Set();
		}

		private void MessageReceived(byte[] data)
		{
			// Empty messages are dropped and never queued with the owner.
			if(data.Length==0) return;
			NetIncomingMessage im = new NetIncomingMessage(this, NetIncomingMessageType.Data, data, data.Length);
			owner.QueueMessage(im);				// this one will be fetched in a later update
		}
	}
}
