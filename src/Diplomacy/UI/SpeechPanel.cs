/*
 * Panel that draws one message string, wrapped inside a descriptor-given area using a descriptor
 * text style and the shared left-aligned format.
 */
using System.Drawing;
using System.Windows.Forms;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;

namespace Armada2526.Diplomacy.UI
{
	internal class SpeechPanel : DescriptorPanel
	{
		public SpeechPanel() : base("NegotiationDialog\\SpeechPanel")
		{
			Rectangle area = Descriptor.GetArea("SpeechArea");
			speechArea = new RectangleF((float)area.X,(float)area.Y,(float)area.Width,(float)area.Height);
			textStyle = Descriptor.GetTextStyle("SpeechStyle");
		}

		public string Message
		{
			set
			{
				message = value;
				// Invalidate makes each new message appear on the next repaint.
				Invalidate();
			}
			get { return message; }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Font f = textStyle.font;
			Brush b = textStyle.brush;
			e.Graphics.DrawString(message,f,b,speechArea,leftFormat);
		}

		string message = "";
		TextStyle textStyle;
		RectangleF speechArea;
	}
}
