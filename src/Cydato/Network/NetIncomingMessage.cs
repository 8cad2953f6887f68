using System;
using System.Text;
using System.Net;

namespace Cydato.Network
{
    /// <summary>
    /// Base for both message directions; holds the byte buffer that subclasses fill or read.
    /// </summary>
    internal class Message
    {
        protected byte[] rawData;

        // hack
        public byte[] PeekDataBuffer()
        {
            // Returns the live buffer, not a copy. For an outgoing message its length is the
            // capacity, which can exceed the bytes written so far.
            return rawData;
        }

        // write 32-bit integer at a particular byte offset
        protected void WriteInt(int v, int offset)
        {
            // Little-endian: the lowest byte goes at offset, so 0x01020304 is stored as 04 03 02
            // 01. ReadUInt32 assembles bytes in the same order. The caller must have room up to
            // offset + 3.
            rawData[offset + 3] = (byte)((v >> 24) & 0xFF);
            rawData[offset + 2] = (byte)((v >> 16) & 0xFF);
            rawData[offset + 1] = (byte)((v >> 8) & 0xFF);
            rawData[offset] = (byte)(v & 0xFF);   
        }       
    }

    /// <summary>
    /// Buffer to read messages from/outgoing messages to
    /// </summary>
    internal class NetOutgoingMessage : Message
    {
        int wPos; // write position

        /// <summary>
        /// Constructor
        /// </summary>
        public NetOutgoingMessage()
        {
            rawData = new byte[256];
        }

        /// <summary>
        /// 32 bit integer
        /// </summary>
        public void Write(int v)
        {
            EnsureCapacity(4); // add 4 bytes        

            WriteInt(v, wPos);

            // increase write position
            wPos += 4;
        }

        public void Write(uint v)
        {
            EnsureCapacity(4); // add 4 bytes        

            // The cast keeps the bit pattern, so a uint above int.MaxValue round-trips through
            // ReadUInt32.
            WriteInt((int)v, wPos);
            // increase write position
            wPos += 4;
        }

        /// <summary>
        /// Write string
        /// </summary>
        public void Write(string s)
        {
            byte[] localBuffer = Encoding.Unicode.GetBytes(s);
            // The prefix is the byte count of the UTF-16 little-endian encoding, not the character
            // count: "hi" writes prefix 4 and then 4 bytes, 8 bytes in all.
            int bufferSize = 4 + localBuffer.Length;
            
            EnsureCapacity(bufferSize); // add bytes for length of string itself

            WriteInt(localBuffer.Length, wPos); // write length of string
            Array.Copy(localBuffer, 0, rawData, wPos + 4, localBuffer.Length); // write string
            
            wPos += bufferSize;
        }

        // cause the occasional massive serialization job, why not...?
        public void WriteByteArray(byte[] bytes)
        {
            // Length-prefixed like strings; a reader calls ReadInt32 and then ReadBytes with that
            // count.
            int bytesToWrite = bytes.Length;
            EnsureCapacity(bytesToWrite + 4);
            WriteInt(bytesToWrite, wPos);
            Array.Copy(bytes, 0, rawData, wPos + 4, bytesToWrite);
            wPos += bytesToWrite + 4;
        }

        public void Write(byte[] bytes)
        {
            // No length prefix here, so the reader must already know the count to pass to
            // ReadBytes.
            int bytesToWrite = bytes.Length;
            EnsureCapacity(bytesToWrite);
            Array.Copy(bytes, 0, rawData, wPos, bytesToWrite);
            wPos += bytesToWrite;
        }

        /// <summary>
        /// Writes a boolean (written as 1 byte)
        /// </summary>
        public void Write(bool v)
        {
            EnsureCapacity(1); // add 1 byte

            rawData[wPos++] = (v == true ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// Ensure buffer has room for X bytes
        /// </summary>
        private void EnsureCapacity(int amount)
        {
            int bytesLeft = rawData.Length - wPos;
            if (bytesLeft < amount)
            {
                // resize!
                int doubleMsgSize;
                // Doubles when the request is smaller than the current buffer, otherwise grows by
                // the request itself. Either way the space left afterwards covers amount. Example:
                // 256 bytes, wPos 250, amount 10 gives 512; amount 300 gives 556.
                if (amount < rawData.Length)
                    doubleMsgSize = rawData.Length * 2;
                else
                    doubleMsgSize = rawData.Length + amount;

                Array.Resize<byte>(ref rawData, doubleMsgSize);
            }
        }

        /// <summary>
        /// Gets the buffer as an array and trims its length to the needed amount.
        /// The outgoing message should not be used afterwards.
        /// </summary>
        public byte[] GetBytesToSend()
        {
            // After trimming, the returned array is the internal buffer itself, so further writes
            // would change what the caller holds.
            if (rawData.Length > wPos)
                Array.Resize<byte>(ref rawData, wPos);

            return rawData;
        }
    }

    /// <summary>
    /// Buffer to read messages from/outgoing messages to
    /// </summary>
    internal class NetIncomingMessage : Message
    {
        /// <summary>
        /// Type of message
        /// </summary>
        public readonly NetIncomingMessageType MessageType;

        /// <summary>
        /// Number of bytes in this message
        /// </summary>
        public readonly int LengthBytes;

        /// <summary>
        /// The machine the message came from
        /// </summary>
        public readonly IPEndPoint SenderEndpoint;

        /// <summary>
        /// (Locally connected) sender connection
        /// </summary>
        public readonly NetConnection SenderConnection;

        /// <summary>
        /// The channel the message was sent on (or received, if incoming)
        /// </summary>
        public readonly int SequenceChannel;

        int readPos; // read position

        /// <summary>
        /// Constructor for localized receipt
        /// </summary>
        public NetIncomingMessage(IPEndPoint sender, NetIncomingMessageType type, string s)
        {
            SequenceChannel = 0;

            MessageType = type;
            SenderEndpoint = sender;
            byte[] localBuffer = Encoding.Unicode.GetBytes(s);
            // Same layout as NetOutgoingMessage.Write(string), a 4-byte length prefix and then
            // UTF-16 bytes, so ReadString reads it back. LengthBytes counts the prefix too.
            rawData = new byte[4 + localBuffer.Length];
            Array.Copy(localBuffer, 0, rawData, 4, localBuffer.Length);
            int bytes = localBuffer.Length;
            WriteInt(bytes, 0);

            LengthBytes = rawData.Length;
        }

        /// <summary>
        /// Constructor when receiving
        /// </summary>
        public NetIncomingMessage(IPEndPoint sender, NetIncomingMessageType type, byte[] bytes, int length)
        {
            SequenceChannel = 0;

            MessageType = type;
            SenderEndpoint = sender;

            // Copies only the first length bytes, so the caller may reuse its receive buffer.
            // length must not exceed bytes.Length.
            rawData = new byte[length];
            Array.Copy(bytes, 0, rawData, 0, length);
            LengthBytes = rawData.Length;
        }

        /// <summary>
        /// Constructor when receiving
        /// </summary>
        public NetIncomingMessage(NetConnection conc, NetIncomingMessageType type, byte[] bytes, int length)
            : this(conc.RemoteEndpoint, type, bytes, length)
        {
            SenderConnection = conc;
        }

        /// <summary>
        /// The current read position, in bytes
        /// </summary>
        public int PositionInBytes
        {
            get { return readPos; }
        }

        public string ReadString()
        {
            int byteLen = ReadInt32();
            StringBuilder localBuilder = new StringBuilder(byteLen);
            char[] localCharMap = Encoding.Unicode.GetChars(rawData, readPos, byteLen);
            localBuilder.Append(localCharMap);

            readPos += byteLen;
            return (localBuilder.ToString());
        }

        public int ReadInt32()
        {
            return ((int)ReadUInt32());
        }

        public uint ReadUInt32()
        {
            int value;
            // Each byte is promoted to int before shifting, so a top byte of 0x80 or more makes
            // value negative; the cast to uint restores the original bits.
            value = (rawData[readPos + 3] << 24) +
                (rawData[readPos + 2] << 16) + (rawData[readPos + 1] << 8) + rawData[readPos];

            readPos += 4;
            return ((uint)value);
        }

        public bool ReadBoolean()
        {
            byte localByte = rawData[readPos++];
            // Any nonzero byte reads as true; Write(bool) only writes 0 or 1.
            if (localByte == 0)
                return false;
            return true;
        }

        public byte[] ReadBytes(int len)
        {
            byte[] localBytes = new byte[len];
            Array.Copy(rawData, readPos, localBytes, 0, len);
            readPos += len;
            return localBytes;
        }
    }
}
