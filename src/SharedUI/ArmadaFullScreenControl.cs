using System;
using System.Drawing;
using System.Windows.Forms;

namespace Armada2526.SharedUI
{
	/// <summary>
	/// ArmadaFullScreenControl is a UserControl that fills the form.
	/// </summary>
	class ArmadaFullScreenControl : UserControl
	{
		// Private members
		private ArmadaFullScreenControl nextScreen;
		private Transition.Effects _transitionEffect = Transition.Effects.None;
		
		// Protected members

		/// <summary>
		/// Shared event handlers for this screen.
		/// </summary>
		protected KeyPressEventHandler keyPressHandler;
		protected KeyEventHandler keyDownHandler;
		protected KeyEventHandler keyUpHandler;
		protected MainMenu screenMainMenu;

		#region Construction and Destruction

		public ArmadaFullScreenControl() {

			// Always fill the form.
			this.Dock = DockStyle.Fill;

			// Create this screen's shared event handlers, to be used when there are no modal dialogs.
			this.keyPressHandler = new KeyPressEventHandler(this.KeyPressHandler);
			this.keyDownHandler = new KeyEventHandler(this.KeyDownHandler);
			this.keyUpHandler = new KeyEventHandler(this.KeyUpHandler);
		}
		#endregion

		#region Internal Helper methods

		public void GotoNextScreen(bool closeThis) {

			// With no next screen set, this does nothing and the current screen stays active.
			if (this.nextScreen != null)
				this.GotoScreen(this.nextScreen, closeThis);
		}

		public void GotoNextScreen() {
			this.GotoNextScreen(false);
		}

		public void GotoScreen(ArmadaFullScreenControl ns, bool closeThis) {
			if (this.TransitionEffect != Transition.Effects.None) {
                var t = Transition.Get();
				t.Start(this, this.TransitionEffect);
			} else {
                Transition.Get().Hide();
			}

			// Adding only when absent means a screen that was hidden earlier is reused instead of
			// being added a second time.
			if (!Armada.Form.Contains(ns))
				Armada.Form.Controls.Add(ns);

			// The new screen's handlers are attached before the old ones are removed, so the form
			// always has one screen listening for keys.
			Armada.Form.KeyPress += ns.keyPressHandler;
			Armada.Form.KeyDown += ns.keyDownHandler;
			// This adds a new delegate for the method group rather than the stored keyUpHandler
			// field; removal still works because delegates with the same target and method compare
			// equal.
			Armada.Form.KeyUp += ns.KeyUpHandler;
			Armada.Form.Menu = ns.screenMainMenu;

			Armada.Form.KeyPress -= this.keyPressHandler;
			Armada.Form.KeyDown -= this.keyDownHandler;
			Armada.Form.KeyUp -= this.KeyUpHandler;

			// The old screen's closing hook runs before the new screen's opening hook, and both
			// run before the new screen is shown.
			this.OnScreenClosing(ns);
			ns.OnScreenOpening(this);

			ns.Show();
            // Set before the old screen is disposed, so currentFullScreen never points at a
            // disposed control.
            Armada.Form.currentFullScreen = ns;

            // With closeThis, this control is removed and disposed, so it must not be used
            // afterward; otherwise it is only hidden and can be returned to later.
            if (closeThis) {
				Armada.Form.Controls.Remove(this);
				this.Dispose();
			} else {
				this.Hide();
			}
		}

		public void GotoScreen(ArmadaFullScreenControl ns) {
			this.GotoScreen(ns, false);
		}


		#endregion

		#region Virtual Event Handlers
		// Called when a key is pressed - e.KeyCode
		protected virtual void KeyDownHandler(object sender, KeyEventArgs e) { }

		// Called when a key is released
		protected virtual void KeyUpHandler(object sender, KeyEventArgs e) { }

		// Called when a character is pressed - including modifiers. Use to pick out ASCII codes.
		protected virtual void KeyPressHandler(object Sender, KeyPressEventArgs e) { }

		// Controls default IsInputChar to always return true.
		// MS Documentation: Return true if the specified character should be processed by the control; otherwise, false to indicate that the control should ignore the character. 
		protected override bool IsInputChar(char charCode) { return true; }

		// OnResize can be called before the control is initialized. Just force OnLayout to be called instead.
		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			// Empty LayoutEventArgs makes the whole control redo its layout after every resize.
			this.OnLayout(new LayoutEventArgs(null, null));
		}

		// Match the parent's client size when becoming visible.
		protected override void OnVisibleChanged(EventArgs e) {
			// Skipped while disposing, because by then Parent may already be gone and reading
			// ClientSize would fail.
			if (this.Disposing)
				return;

			base.OnVisibleChanged(e);

			// Mono also raises this when a visible control is removed from its parent, which leaves
			// no parent to match.
			if (this.Visible && this.Parent != null)
				this.Size = this.Parent.ClientSize;
		}

		// Called when this screen is opening, when the previous screen was previous.
		protected virtual void OnScreenOpening(ArmadaFullScreenControl previous) { }

		// Called when this screen is closing, when the new screen will be next.
		protected virtual void OnScreenClosing(ArmadaFullScreenControl next) { }

		#endregion

		#region Properties
		public ArmadaFullScreenControl NextScreen {
			get { return this.nextScreen; }
			set { this.nextScreen = value; }
		}

		public Transition.Effects TransitionEffect {
			get { return this._transitionEffect; }
			set { this._transitionEffect = value; }
		}
		#endregion Properties
	}
}
