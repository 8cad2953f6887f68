// Stand-in for SlimDX (Direct3D 9 wrapper): DataStream/DataRectangle, a byte buffer that keeps what is written into locked resources.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SlimDX
{
	public class DataStream : Stream
	{
		readonly byte[] buffer;
		readonly long origin;
		readonly long length;
		long position;

		/// <summary>
		/// canRead and canWrite are ignored, and CanRead and CanWrite always give true; SlimDX
		/// keeps both flags and refuses reads or writes that were not allowed.
		/// </summary>
		public DataStream( long sizeInBytes, bool canRead, bool canWrite ) : this( new byte[sizeInBytes], 0, sizeInBytes ) { }
		/// <summary>A stream over count bytes of data from offset on (the contents of a locked resource).</summary>
		public DataStream( byte[] data, long offset, long count )
		{
			buffer = data;
			origin = offset;
			length = count;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return length; } }
		public override long Position { get { return position; } set { position = value; } }
		public override void Flush() { }
		public override void SetLength( long value ) { throw new NotSupportedException(); }

		public override long Seek( long offset, SeekOrigin seekOrigin )
		{
			switch( seekOrigin )
			{
				case SeekOrigin.Begin: position = offset; break;
				case SeekOrigin.Current: position += offset; break;
				case SeekOrigin.End: position = length + offset; break;
			}
			return position;
		}

		public override int Read( byte[] dest, int offset, int count )
		{
			int n = (int)Math.Max( 0, Math.Min( count, length - position ) );
			Array.Copy( buffer, origin + position, dest, offset, n );
			position += n;
			return n;
		}

		public override void Write( byte[] src, int offset, int count )
		{
			if( position + count > length )
				throw new EndOfStreamException();
			Array.Copy( src, offset, buffer, origin + position, count );
			position += count;
		}

		public void Write<T>( T value ) where T : struct
		{
			int size = Marshal.SizeOf( typeof( T ) );
			if( position + size > length )
				throw new EndOfStreamException();
			GCHandle h = GCHandle.Alloc( buffer, GCHandleType.Pinned );
			try { Marshal.StructureToPtr( value, new IntPtr( h.AddrOfPinnedObject().ToInt64() + origin + position ), false ); }
			finally { h.Free(); }
			position += size;
		}

		public void WriteRange<T>( T[] data ) where T : struct { WriteRange( data, 0, data.Length ); }
		public void WriteRange<T>( T[] data, int offset, int count ) where T : struct
		{
			for( int i = offset; i < offset + count; i++ )
				Write( data[i] );
		}

		public T Read<T>() where T : struct
		{
			int size = Marshal.SizeOf( typeof( T ) );
			if( position + size > length )
				throw new EndOfStreamException();
			GCHandle h = GCHandle.Alloc( buffer, GCHandleType.Pinned );
			T value;
			try { value = (T)Marshal.PtrToStructure( new IntPtr( h.AddrOfPinnedObject().ToInt64() + origin + position ), typeof( T ) ); }
			finally { h.Free(); }
			position += size;
			return value;
		}
	}

	public class DataRectangle
	{
		public DataRectangle( int pitch, DataStream data ) { Pitch = pitch; Data = data; }

		/// <summary>Bytes per row.</summary>
		public int Pitch { get; private set; }
		public DataStream Data { get; private set; }
	}
}
