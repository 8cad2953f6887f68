/*
 * Shared base for the agreement dialogs that reads positions, areas and text styles from its panel
 * descriptor and owns the close button and the list panel. It also paints both players' symbols,
 * race pictures and names. Subclasses must set player and other before showing the dialog, because
 * OnPaint reads them.
 */
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.SharedUI;
using Armada2526.CoreGame;
using static Armada2526.SharedUI.CommonUI;

namespace Armada2526.Diplomacy.UI
{
	internal class ReviewAgreementsBase : DescriptorDialog
	{
		/******* Operators *******/
		public ReviewAgreementsBase(string descriptorName) : base(descriptorName)
		{
			PanelDescriptor pd = Descriptor;
			playerPictureArea = pd.GetArea("PlayerPictureArea");
			playerSymbolPos = pd.GetPoint("PlayerSymbolPos");
			playerNamePos = pd.GetPoint("PlayerNamePos");
			otherPictureArea = pd.GetArea("OtherPictureArea");
			otherSymbolPos = pd.GetPoint("OtherSymbolPos");
			otherNamePos = pd.GetPoint("OtherNamePos");
			playerNameStyle = pd.GetTextStyle("PlayerNameTxt");
			agreementHeaderStyle = CommonUI.GetTextStyle("AgreementHeader");

			closeButton = pd.CreateButton("CloseButton");
			closeButton.DialogResult = DialogResult.OK;
			closeButton.ToolTipText = StringDB.LOC[1581];
			closeButton.Location = Descriptor.GetPoint("CloseButtonPos");

			reviewPanel = new ListViewerPanel(pd.CreateVScrollBar());
			SuspendLayout();

			Controls.Add(closeButton);
			Controls.Add(reviewPanel);

			// Set only after reviewPanel exists and has been added, so layout passes that arrive
			// earlier, including any during base construction, skip sizing a panel that is not
			// there yet.
			controlsInitialised = true;

			ResumeLayout();
		}
		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);
			if (controlsInitialised)
			{
				PanelDescriptor pd = Descriptor;
				// The panel's bounds are read from the descriptor again on every layout pass.
				Rectangle r = pd.GetArea("ReviewPanelArea");
			
				// set up the subcomponent panels
				reviewPanel.Size = r.Size;
				reviewPanel.Location = r.Location;
			}
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Graphics g = e.Graphics;
			g.DrawImage(player.Symbols.LargeSymbol,playerSymbolPos);
			g.DrawImage(other.Symbols.LargeSymbol,otherSymbolPos);
			
			g.DrawImage(player.Race.Picture,playerPictureArea);
			g.DrawImage(other.Race.Picture,otherPictureArea);
			
			Brush br = playerNameStyle.brush;
			Font f = playerNameStyle.font;
			g.DrawString(player.FullName,f,br,playerNamePos);

			// The other player's name is right-aligned to otherNamePos by subtracting its measured
			// width; for an X of 600 and a name 120 wide, drawing starts at 480.
			float w = g.MeasureString(other.FullName,f).Width;
			PointF pt = new PointF(otherNamePos.X - w,otherNamePos.Y);
			g.DrawString(other.FullName,f,br,pt);
		}
		protected Armada2526.CoreGame.Player player; // player doing the negotiations
		protected Armada2526.CoreGame.Player other;	// diplomatic target of negotiations

		// UI Controls
		protected TextStyle playerNameStyle;
		protected TextStyle agreementHeaderStyle;
		protected ListViewerPanel reviewPanel;
		
		ImageButton closeButton;

		// descriptor values
		Rectangle playerPictureArea;
		Rectangle otherPictureArea;
		Point playerSymbolPos;
		Point otherSymbolPos;
		Point playerNamePos;
		Point otherNamePos;
		bool controlsInitialised;
	}
}
