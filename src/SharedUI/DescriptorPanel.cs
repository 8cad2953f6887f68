using System;

using System.Windows.Forms;
using System.Drawing;

namespace Armada2526.SharedUI
{
	// a base class for a panel that paints a described background
	class DescriptorPanel : UserControl
	{
		// ctor
		public DescriptorPanel(string descriptorName)
		{
			// The style bits let this control draw its whole background in OnPaint,
			// double-buffered to avoid flicker.
			BorderStyle = BorderStyle.None;
			// turn on the style bits for our own process drawing
			SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
				| ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);

			// refresh after the styles change
			UpdateStyles();

			// create the standardised user interface parts
			DescriptorName = descriptorName;
			Descriptor = PanelDescriptor.GetDescriptor(DescriptorName);
			PanelDescriptor d = Descriptor;

			// draw background
			d.LoadGraphics();
			// The descriptor's graphics must be loaded before its colour, size and region are
			// read.
			BackColor = d.Background;
			Size = d.Size;
			d.SetRegion(this);
			// The tag is the last path segment of the descriptor name, so "Panels\\AdvisorSpeech"
			// gives "AdvisorSpeech".
			string[] parts = descriptorName.Split('\\');
			Tag = parts[parts.Length - 1];

		}

		// the string format to use for centred text
		public static StringFormat centredFormat;
		// the string format to use for Left& top text
		public static StringFormat leftFormat;
		// the string format to use for right & top text
		public static StringFormat rightFormat;

		// static ctor
		static DescriptorPanel()
		{
			centredFormat = new StringFormat();
			centredFormat.Alignment = StringAlignment.Center;
			centredFormat.LineAlignment = StringAlignment.Center;

			leftFormat = new StringFormat();
			leftFormat.Alignment = StringAlignment.Near;
			leftFormat.LineAlignment = StringAlignment.Center;

			rightFormat = new StringFormat();
			rightFormat.Alignment = StringAlignment.Far;
			rightFormat.LineAlignment = StringAlignment.Center;
		}

		// the descriptor name
		public string DescriptorName
		{
			get;
			private set;
		}


		// paint the background first
		protected override void OnPaint(PaintEventArgs e)
		{
			// The descriptor's picture is drawn after the base paint, so it covers any back colour
			// painted first.
			base.OnPaint(e);

			// background should be just a picture
			Descriptor.DrawBackground(e.Graphics);
		}

		// the panel descriptor
		protected PanelDescriptor Descriptor
		{
			get;
			private set;
		}

	}
}
