/*
 * Shows one advice item at a time in a modal dialog and lets the user step through a chain of
 * items linked by Next and Previous. ShowItem stores the item and environment, builds the buttons
 * and then blocks in ShowDialog. The back and next handlers move currentItem, notify Advisor,
 * rebuild the buttons and repaint. OnPaint draws whichever item is current.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.CoreGame;
using Armada2526.SharedUI;

namespace Armada2526.HelpAndAdvice
{
	/// <summary>
	/// Shows advice items one at a time, with next and back navigation.
	/// </summary>
	internal class AdviceDialog : DescriptorDialog
	{
		private AdviceItem			currentItem;
		private AdviceEnvironment	env;
		private ImageButton			closeButton;
		private ImageButton				nextButton;
		private ImageButton				backButton;

		public AdviceDialog() : base( "AdviceDialog" )
		{
			Owner = Armada.Form;
		}

		public void ShowItem( AdviceItem item, AdviceEnvironment ae )
		{
			currentItem = item;
			env		= ae;

			CreateControls();
			CenterToParent();
			ShowDialog();
		}

		private void CreateControls()
		{
			// Each navigation click rebuilds the buttons, so clearing first stops old Next or Back
			// buttons and their handlers from staying on the form.
			Controls.Clear();

			// The last item in the chain (Next is null) gets a Close button in place of Next, so
			// exactly one of the two is shown.
			if ( currentItem.Next == null )
			{
				closeButton = Descriptor.CreateButton( "CloseButton" );
				closeButton.Location = Descriptor.GetPoint( "CloseButtonPos" );
				closeButton.ToolTipText = Cydato.StringDB.LOC[191];
				closeButton.Click += new System.EventHandler(closeButton_Click);
				Controls.Add( closeButton );
			}
			else
			{
				nextButton = Descriptor.CreateButton( "NextButton" );
				nextButton.Location = Descriptor.GetPoint( "NextButtonPos" );
				nextButton.ToolTipText = Cydato.StringDB.LOC[192];
				nextButton.Click += new System.EventHandler(nextButton_Click);
				Controls.Add( nextButton );
			}

			if (currentItem.Previous != null)
			{
				backButton = Descriptor.CreateButton("BackButton");
				backButton.Location = Descriptor.GetPoint("BackButtonPos");
				backButton.ToolTipText = Cydato.StringDB.LOC[193];
				backButton.Click += new System.EventHandler(backButton_Click);
				Controls.Add(backButton);
			}
		}

		private void backButton_Click(object sender, System.EventArgs e)
		{
			// Previous is not null here, because the Back button is only created when it exists.
			// Invalidate then makes OnPaint draw the new item's title and text.
			currentItem = currentItem.Previous;
			Advisor.DialogShowItem(currentItem, env);

			CreateControls();
			Invalidate();

			Advisor.DialogAdviceChange(currentItem);
		}

		private void nextButton_Click(object sender, System.EventArgs e)
		{
			currentItem = currentItem.Next;
			Advisor.DialogShowItem(currentItem, env);

			CreateControls();
			Invalidate();

			Advisor.DialogAdviceChange(currentItem);
		}


		private void closeButton_Click(object sender, System.EventArgs e)
		{
			// Setting DialogResult ends the modal ShowDialog call made in ShowItem.
			DialogResult = DialogResult.OK;
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			base.OnPaint(e);

			CommonUI.TextStyle style	= Descriptor.GetTextStyle( "TitleStyle" );
			System.Drawing.Rectangle r = Descriptor.GetArea( "TitleArea" );
			// Only the title uses centredFormat. The body text below is drawn with the default
			// layout inside its area.
			e.Graphics.DrawString( currentItem.Title, style.font, style.brush, r, centredFormat );

			style = Descriptor.GetTextStyle( "TextStyle" );
			r = Descriptor.GetArea( "TextArea" );
			e.Graphics.DrawString( currentItem.Text, style.font, style.brush, r );
		}
	}
}
