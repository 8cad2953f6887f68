using System;
using System.Net;

namespace Cydato.Network
{
	/// <summary>
	/// Frames messages on a TCP stream. Each message goes out as a 4-byte little-endian length
	/// followed by that many bytes; on the receiving side the stream, arriving in pieces of any
	/// size, is put back together and each whole message is handed to MessageArrived. A message of
	/// length 0 is passed on as an empty array.
	/// </summary>
	internal class PacketProtocol
	{
		private const int lengthPrefixSize = 4;

		private readonly int maxMessageSize;

		private byte[] lengthBuffer = new byte[lengthPrefixSize];
		/// <summary>
		/// Null while the length prefix is being read, otherwise the body being filled.
		/// </summary>
		private byte[] dataBuffer;
		/// <summary>
		/// Bytes already filled in lengthBuffer or dataBuffer, whichever is being read.
		/// </summary>
		private int bytesReceived;

		/// <summary>
		/// Called, on the receiving thread, with each complete message.
		/// </summary>
		public Action<byte[]> MessageArrived;

		/// <summary>
		/// A length prefix above maxMessageSize is taken as a broken stream.
		/// </summary>
		public PacketProtocol(int maxMessageSize)
		{
			this.maxMessageSize = maxMessageSize;
		}

		/// <summary>
		/// Returns the message with its length prefix, ready to send.
		/// </summary>
		public static byte[] WrapMessage(byte[] message)
		{
			byte[] packet = new byte[lengthPrefixSize + message.Length];
			WriteLength(packet, message.Length);
			Buffer.BlockCopy(message, 0, packet, lengthPrefixSize, message.Length);
			return packet;
		}

		/// <summary>
		/// Takes the first count bytes of data as the next part of the stream. Throws
		/// ProtocolViolationException when a length prefix is negative or too large.
		/// </summary>
		public void DataReceived(byte[] data, int count)
		{
			int pos = 0;
			while (pos < count)
			{
				byte[] target = dataBuffer ?? lengthBuffer;
				int n = Math.Min(target.Length - bytesReceived, count - pos);
				Buffer.BlockCopy(data, pos, target, bytesReceived, n);
				bytesReceived += n;
				pos += n;

				if (bytesReceived < target.Length)
					break; // wait for more of the stream

				if (dataBuffer == null)
					LengthReceived();
				else
					Deliver();
			}
		}

		private void LengthReceived()
		{
			int length = ReadLength(lengthBuffer);
			if (length < 0 || length > maxMessageSize)
				throw new ProtocolViolationException("Message length " + length + " is out of range");

			bytesReceived = 0;
			if (length == 0)
			{
				Deliver(new byte[0]);
			}
			else
			{
				dataBuffer = new byte[length];
			}
		}

		private void Deliver()
		{
			byte[] message = dataBuffer;
			dataBuffer = null;
			bytesReceived = 0;
			Deliver(message);
		}

		private void Deliver(byte[] message)
		{
			if (MessageArrived != null)
				MessageArrived(message);
		}

		private static void WriteLength(byte[] buffer, int length)
		{
			buffer[0] = (byte)(length & 0xFF);
			buffer[1] = (byte)((length >> 8) & 0xFF);
			buffer[2] = (byte)((length >> 16) & 0xFF);
			buffer[3] = (byte)((length >> 24) & 0xFF);
		}

		private static int ReadLength(byte[] buffer)
		{
			return buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24);
		}
	}
}
