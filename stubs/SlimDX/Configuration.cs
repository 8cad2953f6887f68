// Stand-in for SlimDX (Direct3D 9 wrapper): Configuration switches, ObjectTable leak report, Result, ComObject base.
using System;
using System.Collections.Generic;
using System.Text;

namespace SlimDX
{
	public static class Configuration
	{
		/// <summary>
		/// In SlimDX, ThrowOnError makes a failed call throw a SlimDXException instead of only
		/// returning its Result; the Device and Effect calls here return Result.Ok, so the switch
		/// changes nothing for them.
		/// </summary>
		public static bool ThrowOnError { get; set; }
		public static bool EnableObjectTracking { get; set; }
	}

	/// <summary>The live objects, tracked while Configuration.EnableObjectTracking is on.</summary>
	public static class ObjectTable
	{
		static readonly List<ComObject> objects = new List<ComObject>();

		internal static void Add( ComObject o )
		{
			if( Configuration.EnableObjectTracking )
				lock( objects )
					objects.Add( o );
		}
		internal static void Remove( ComObject o )
		{
			lock( objects )
				objects.Remove( o );
		}

		public static string ReportLeaks()
		{
			StringBuilder sb = new StringBuilder();
			lock( objects )
			{
				foreach( ComObject o in objects )
					sb.AppendLine( "Object of type " + o.GetType() + " was not disposed." );
				sb.AppendLine( "Total of " + objects.Count + " objects still alive." );
			}
			return sb.ToString();
		}
	}

	public struct Result
	{
		public Result( int code ) { Code = code; }
		public int Code { get; private set; }
		public bool IsSuccess { get { return Code >= 0; } }
		public bool IsFailure { get { return Code < 0; } }
		public static Result Ok { get { return new Result( 0 ); } }

		public static bool operator ==( Result a, Result b ) { return a.Code == b.Code; }
		public static bool operator !=( Result a, Result b ) { return a.Code != b.Code; }
		public override bool Equals( object obj ) { return obj is Result && ((Result)obj).Code == Code; }
		public override int GetHashCode() { return Code; }
	}

	public abstract class ComObject : IDisposable
	{
		protected ComObject() { ObjectTable.Add( this ); }

		public bool Disposed { get; private set; }

		public void Dispose()
		{
			if( Disposed )
				return;
			Disposed = true;
			ObjectTable.Remove( this );
			OnDispose();
		}

		protected virtual void OnDispose() { }
	}
}
