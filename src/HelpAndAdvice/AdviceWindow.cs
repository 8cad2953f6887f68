using System;

using System.Windows.Forms;
using System.Drawing;

using Cydato;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;

namespace Armada2526.HelpAndAdvice
{

	// the window that appears when an advice string is triggered
	class AdviceWindow : DescriptorPanel
	{
		// the string to display in the visible window
		private string itemText = null;

		// whether this is battle advice
		private bool battleAdvice = false;

		// ctor
		public AdviceWindow(bool battle) : base("AdvisorSpeech")
		{
			battleAdvice = battle;

			// create the text renderer
			CommonUI.TextStyle ts = Descriptor.GetTextStyle("TextStyle");
			txtRenderer = new Cydato.Forms.TaggedTextRenderer(ts.font, ts.color);
			ts = Descriptor.GetTextStyle("BoldStyle");
			txtRenderer.BoldColor = ts.color;
			txtRenderer.BoldFont = ts.font;
			ts = Descriptor.GetTextStyle("TinyStyle");
			txtRenderer.ItalicColor = ts.color;
			txtRenderer.ItalicFont = ts.font;

			makeItSoButton = Descriptor.CreateButton("MakeItSoButton");
			makeItSoButton.ToolTipText = StringDB.LOC[(int)TchKeys.Advisor_tooltip_make_it_so];
			makeItSoButton.Click += new EventHandler(makeItSoButton_Click);

			zoomToButton = Descriptor.CreateButton("ZoomToButton");
			zoomToButton.ToolTipText = StringDB.LOC[(int)TchKeys.Advisor_tooltip_zoom_to];
			zoomToButton.Click += new EventHandler(zoomToButton_Click);

			blockerButton = Descriptor.CreateButton("BlockerButton");
			blockerButton.ToolTipText = StringDB.LOC[(int)TchKeys.Advisor_tooltip_block_speaking];
			blockerButton.Click += new EventHandler(blockerButton_Click);

			// remember the text offset
			Rectangle textArea = Descriptor.GetArea("TextArea");
			textAreaOffset = textArea.Location;

			// work out the size extension
			extraWidth = textArea.X + (Descriptor.Size.Width - textArea.Right);
			// This margin uses the full text-area height rather than its bottom edge, unlike the
			// width margin, which adds the left and right margins around the text area.
			extraHeight = textArea.Y + (Descriptor.Size.Height - textArea.Height);

			// remember the cuts
			cuts = new int[4];
			cuts[0] = Descriptor.GetValue("Cut1");
			cuts[1] = Descriptor.GetValue("Cut2");
			cuts[2] = Descriptor.GetValue("Cut3");
			cuts[3] = Descriptor.GetValue("Cut4");
		}

		// whether there is an item to display
		public bool HasItem
		{
			get;
			private set;
		}

		// item currently being show
		public AdviceItem CurrentItem
		{
			get;
			private set;
		}

		// the environment performing this advice
		public AdviceEnvironment Env
		{
			get;
			private set;
		}

		// show an string over the panel, and position it appropriately
		public void ShowString(AdviceItem item, AdviceEnvironment ae)
		{
			// Hiding first makes the later Visible = true a real change, so OnVisibleChanged fires
			// again and the advisor is told about each new item.
			if (Visible)
			{
				// hide it so the general refresh will work
				Hide();
			}

			// remember the item
			CurrentItem = item;
			Env = ae;

			// set the position
			currentLocation = ae.Pos;

			// get the text
			itemText = item.GetFormattedText();

			// we now have an item to display
			HasItem = true;

			// calculate the size
			SizeToText();

			// configure the controls
			SetControls();

			// make sure we've got the right cut corners
			Region = Cydato.Forms.UIHelper.CreateClippedCornerRegion(this, 
				cuts[0], cuts[1], cuts[2], cuts[3]);

			Visible = true;
		}

		// and paint the graphics for it
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;

			Point[] outline = Cydato.Forms.UIHelper.CreateClippedCornerPoints(ClientRectangle,
				cuts[0], cuts[1], cuts[2], cuts[3]);
			Cydato.Forms.UIHelper.OutlineCutRectangle(g, outline, Descriptor.GetColor("BorderColor").pen);

			// do the text
			txtRenderer.MeasureText(g, itemText);
			// The text area is set by SizeToText, so painting needs ShowString to have run first;
			// CurrentItem is null before then.
			txtRenderer.DrawText(g, itemText, textArea.Location);

			// and the location if necessary
			if (CurrentItem.ShowLocation 
				&& (Game.UIPlayer != null))
			{
				// work out the location text
				SPos square = currentLocation.Value;
				// currentLocation has a value only after ShowString; an item that shows a location
				// needs a position in its environment.
				string posText = Game.UIPlayer.NameForLocation(square);
				Point textPos = Descriptor.GetPoint("LocationNamePos");
				textPos.Offset(buttonPanel.Location);
				CommonUI.TextStyle ts = Descriptor.GetTextStyle("LocationStyle");

				// and draw it
				g.DrawString(posText, ts.font, ts.brush, textPos);
			}
		}




		// note that the window transitioned to visible/hidden
		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);

			if (Visible)
			{
				if (Advisor.Control != null)
				{
					Advisor.Control.SpeechWindowShown();
				}
			}
			else
			{
				if (Advisor.Control != null)
				{
					Advisor.Control.SpeechWindowHidden();
				}
			}
		}

		// a click on the panel closes it
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			Advisor.ToggleAdviceWindow();
		}

		// zoom to handler
		void zoomToButton_Click(object sender, EventArgs e)
		{
			Game.MainGamePanel.SelectedSquare = currentLocation.Value;
			Game.MainGamePanel.EnsureSquareOnScreen(currentLocation.Value);
		}

		// make it so button
		void makeItSoButton_Click(object sender, EventArgs e)
		{
			if (CurrentItem.MakeItSo != null)
			{
				CurrentItem.MakeItSo(Env);
			}

			// Prevents the player from doing the "make it so" twice
			makeItSoButton.Enabled = false; 
		}

		// toggle blocker handler
		void blockerButton_Click(object sender, EventArgs e)
		{
			// Flipping the blocker mutes or unmutes this advice; the button's selected look
			// mirrors the new state.
			CurrentItem.Blocker.Blocked = !CurrentItem.Blocker.Blocked;
			blockerButton.Selected = CurrentItem.Blocker.Blocked;
		}

		// calculate size to fit the text
		protected void SizeToText()
		{
			Graphics g = CreateGraphics();
			Size dim = txtRenderer.MeasureText(g, itemText);
			g.Dispose();

			textArea = new Rectangle(textAreaOffset, dim);
			Size = new Size(dim.Width + extraWidth, dim.Height + extraHeight);
		}
		
		private void SetControls()
		{
			// clear out the existing controls
			Controls.Clear();

			// special case for whether we've already consumed space for the buttons
			bool sizeConsumed = false;

			// make it so required ?
			if (CurrentItem.MakeItSo != null)
			{
				// extend for buttons
				ExtendSizeForButtons();
				Point p = Descriptor.GetPoint("ButtonPos1");
				Point buttonPos = new Point(buttonPanel.Right + p.X, buttonPanel.Y + p.Y);
				makeItSoButton.Location = buttonPos;
				Controls.Add(makeItSoButton);
				makeItSoButton.Enabled = true;
				sizeConsumed = true;
			}

			// zoom to ?
			if (CurrentItem.ShowLocation)
			{
				Point p;
				if (!sizeConsumed)
				{
					// extend for buttons
					ExtendSizeForButtons();
					p = Descriptor.GetPoint("ButtonPos1");
				}
				else
				{
					// With the action button already in the first slot, the zoom button takes the
					// second position.
					p = Descriptor.GetPoint("ButtonPos2");
				}
				Point buttonPos = new Point(buttonPanel.Right + p.X, buttonPanel.Y + p.Y);
				zoomToButton.Location = buttonPos;
				Controls.Add(zoomToButton);
				sizeConsumed = true;
			}

			// blocker ?
			if (CurrentItem.Blocker != null)
			{
				if (!sizeConsumed)
				{
					// extend for buttons
					ExtendSizeForButtons();
				}
				Point p = Descriptor.GetPoint("BlockerButtonPos");
				// The blocker sits relative to the text area rather than the button strip, so it
				// is placed the same way whether or not other buttons exist.
				Point buttonPos = new Point(textArea.Right + p.X, textArea.Y + p.Y);
				blockerButton.Location = buttonPos;
				blockerButton.Selected = CurrentItem.Blocker.Blocked;
				Controls.Add(blockerButton);
				sizeConsumed = true;
			}
		}

		// sort out the size for the buttons
		private void ExtendSizeForButtons()
		{
			buttonPanel.Location = new Point(textArea.Left, textArea.Bottom);
			buttonPanel.Width = textArea.Width;
			buttonPanel.Height = Descriptor.GetValue("LocationAreaHeight");
			// This adds height on each call, so it must run at most once per item, straight after
			// SizeToText has reset the size.
			Size = new Size(Size.Width, Size.Height + buttonPanel.Height);
		}

		#region State

		// the position of the item being displayed
		private SPos? currentLocation = null;

		// the text renderer
		private Cydato.Forms.TaggedTextRenderer txtRenderer;

		// make it so button
		private ImageButton makeItSoButton;

		// zoom to button
		private ImageButton zoomToButton;

		// blocker button
		private ImageButton blockerButton;

		// the button panel
		private Rectangle buttonPanel;

		// the text display area
		private Rectangle textArea;
		// and the left-top
		private Point textAreaOffset;

		// visual parameters
		private int extraWidth = 0;
		private int extraHeight = 0;
		private int[] cuts;
		#endregion
	}
}
