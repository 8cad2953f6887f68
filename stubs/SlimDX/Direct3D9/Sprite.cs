// Stand-in for SlimDX (Direct3D 9 wrapper): Sprite and Font (text on the device); measure text with GDI+, draw nothing.
using System;
using System.Drawing;

namespace SlimDX.Direct3D9
{
	public class Sprite : ComObject
	{
		public Sprite( Device device ) { Device = device; }

		public Device Device { get; private set; }
		public bool Drawing { get; private set; }

		public Result Begin( SpriteFlags flags ) { Drawing = true; return Result.Ok; }
		public Result End() { Drawing = false; return Result.Ok; }
		public Result OnLostDevice() { return Result.Ok; }
		public Result OnResetDevice() { return Result.Ok; }
	}

	public class Font : ComObject
	{
		public Font( Device device, System.Drawing.Font font )
		{
			Device = device;
			GdiFont = font;
		}

		public Device Device { get; private set; }
		public System.Drawing.Font GdiFont { get; private set; }

		/// <summary>The box the text takes, at the origin.</summary>
		public Rectangle MeasureString( Sprite sprite, string text, DrawTextFormat format )
		{
			using( Bitmap b = new Bitmap( 1, 1 ) )
			using( Graphics g = Graphics.FromImage( b ) )
			{
				Size s = Size.Ceiling( g.MeasureString( text, GdiFont ) );
				return new Rectangle( 0, 0, s.Width, s.Height );
			}
		}

		/// <summary>Gives the height of the text drawn.</summary>
		public int DrawString( Sprite sprite, string text, int x, int y, Color4 color )
		{
			return MeasureString( sprite, text, DrawTextFormat.Left ).Height;
		}

		public Result OnLostDevice() { return Result.Ok; }
		public Result OnResetDevice() { return Result.Ok; }
	}
}
