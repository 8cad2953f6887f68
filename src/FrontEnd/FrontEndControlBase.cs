using System.Drawing;
using Armada2526.SharedUI;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Cydato;

namespace Armada2526.FrontEnd
{
	/// <summary>
	/// Base of the front-end screens: a panel drawn from its descriptor that sits on a full-screen
	/// control (FSControl) and moves the player on to other screens through it.
	/// </summary>
	class FrontEndControlBase : DescriptorPanel, ISubControlToolTip
	{
		private string toolTipText = "";

		public FrontEndControlBase(string descriptorName, string title, ArmadaFullScreenControl fs)
			: base(descriptorName)
		{
			FSControl = fs;
			Text = title;
		}

		/// <summary>
		/// The full-screen control this screen is shown on.
		/// </summary>
		public ArmadaFullScreenControl FSControl
		{
			get;
			private set;
		}

		/// <summary>
		/// Leaves the loading screen for a new campaign screen; Game.BeginGame or ResumeGame follows.
		/// Leaving the campaign goes back to the main menu.
		/// </summary>
		protected void TransitionToStarMap()
		{
			MainGamePanel mgp = new MainGamePanel();
			Game.MainGamePanel = mgp;
			mgp.NextScreen = ArmadaForm.MainMenuScreen;

			Armada.Form.TickProgress(10);
			Armada.Form.currentFullScreen.GotoScreen(mgp, true);
			Armada.Form.UI = mgp;
		}

		/// <summary>
		/// Tells the player what went wrong and goes from the loading screen back to this screen.
		/// </summary>
		protected void ErrorAndReturn(string message)
		{
			NotificationDialog.ShowModal(StringDB.LOC[72], message);
			if (Armada.Form.currentFullScreen != FSControl)
				Armada.Form.currentFullScreen.GotoScreen(FSControl, true);
		}

		/// <summary>
		/// Tells the player what went wrong and goes from the loading screen back to the main menu.
		/// </summary>
		protected void ErrorAndReturnToMain(string message)
		{
			NotificationDialog.ShowModal(StringDB.LOC[72], message);
			Armada.Form.currentFullScreen.GotoScreen(ArmadaForm.MainMenuScreen, true);
		}

		#region ISubControlToolTip Members

		/// <summary>
		/// Screens that draw items themselves return the item under the point; by default there
		/// is none.
		/// </summary>
		public virtual IAutoToolTip GetSubArea(Point p)
		{
			return null;
		}

		public string ToolTipText
		{
			get { return toolTipText; }
			set { toolTipText = value; }
		}

		#endregion
	}
}
