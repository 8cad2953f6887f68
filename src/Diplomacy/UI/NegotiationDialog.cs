/*
 * Runs the diplomacy negotiation window. It builds its child controls once, then opens in one of
 * several modes: starting a new proposal, viewing an incoming one, showing an answer, building a
 * counter-offer, or reviewing a sent offer's answer. Item-panel clicks and the style buttons
 * change the current Negotiation, and each change runs Negotiation.Update and then UpdateUI, which
 * refreshes the panels, buttons, tool tips and balance pointer. Send either posts the offer to a
 * human listener as a player message or gets a Response from the AI listener's Relations and
 * passes it to OpenForResponse. The static LastResponse and LastCompletedNegotiation keep the
 * outcome readable after the window closes.
 */
namespace Armada2526.Diplomacy.UI
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	using Armada2526.Campaign;
	using Armada2526.CoreGame;
	using Armada2526.CoreTypes;
	using Armada2526.SharedUI;
	using static Armada2526.SharedUI.CommonUI;
	using Armada2526.Sound;

using Cydato;
    /// <summary>
    /// Window laid out from the "NegotiationDialog" descriptor. As an ISubControlToolTip it answers
    /// tool-tip hit tests from the rectangles that SetToolTips registers in ttManager.
    /// </summary>
    internal class NegotiationDialog : DescriptorDialog, ISubControlToolTip, IAutoToolTip
	{
		public NegotiationDialog() : base("NegotiationDialog")
		{
			// The window itself carries no tool tip text; hover text comes from GetSubArea and
			// from the child controls.
			this.ToolTipText = null;
		}

		/// <summary>
		/// The offer being edited or shown. OpenForResponse sets it to null after an accept or
		/// decline, and currentAgreementsButton_Click checks for that case.
		/// </summary>
		public Negotiation Negotiation
		{
			get;
			private set;
		}
		/// <summary>
		/// Static so callers can read the outcome after the window closes. The new-offer and
		/// counter-offer openings reset it to null; Send and accept or decline answers set it.
		/// </summary>
		public static Response LastResponse
		{
			get;
			private set;
		}
		/// <summary>
		/// Set only when an answer accepts or declines. It keeps the concluded negotiation after
		/// the Negotiation property has been cleared.
		/// </summary>
		public static Negotiation LastCompletedNegotiation
		{
			get;
			private set;
		}
		/// <summary>
		/// Starts a fresh proposal from p (left head) to other (right head). The greeting is chosen
		/// only when the window is not yet visible, so reopening while shown keeps the empty speech
		/// text. Liking thresholds, traced: 0.6 gives VeryFriendly and Happy; 0.3 gives Friendly
		/// and Greet; 0.05 gives None and Greet; -0.3 gives Unfriendly and Greet; -0.7 gives
		/// VeryUnfriendly and Angry.
		/// </summary>
		public void OpenForNew(Player p, Player other)
		{
			// The check and the mark take the other party first and the proposer second.
			bool isNew = !Game.Diplomacy.IsKnown(other, p);
			if(isNew)
			{
				Game.Diplomacy.SetKnown(other, p);
			}

			// Controls must exist before the heads, panels and buttons below are touched.
			// InitializeUI returns at once after its first run.
			this.InitializeUI();

			this.playerHead.Player = p;
			this.nonPlayerHead.Player = other;
			if(this.nonPlayerHead.Player.Human)
			{
				this.askOpinionButton.Enabled = false;
			}

			this.StartMusic();

			this.Negotiation = new Negotiation(p, other);
			NegotiationDialog.LastResponse = null;
			this.speechPanel.Message = "";
			// The offer panel lists items with false and the demand panel with true.
			// ItemPanel_MouseClick uses the same split to decide which list a clicked item joins.
			this.itemOfferPanel.InitForPlayer(this.Negotiation, false);
			this.itemDemandPanel.InitForPlayer(this.Negotiation, true);
			this.offerPanel.NewNegotiaiton(this.Negotiation, true);

			if(!this.Visible)
			{
				AlienHeadViewer.Animations greetingAnim = AlienHeadViewer.Animations.Greet;
				double level = other.AIPlayer.Relations.GetLiking(p);
				Speech.Hint hint = Speech.Hint.None;

				if(level > 0.5)
				{
					hint = Speech.Hint.VeryFriendly;
					greetingAnim = AlienHeadViewer.Animations.Happy;
				}
				else if(level > 0.1)
				{
					hint = Speech.Hint.Friendly;
				}
				else if(level < -0.5)
				{
					hint = Speech.Hint.VeryUnfriendly;
					greetingAnim = AlienHeadViewer.Animations.Angry;
				}
				else if(level < -0.1)
				{
					hint = Speech.Hint.Unfriendly;
				}

				this.speechPanel.Message = Speech.GetGreeting(other, hint);
				this.nonPlayerHead.NextAnimation = greetingAnim;
			}

			// UpdateUI reads the Negotiation set above, so it has to come after it.
			this.UpdateUI();
			// The delegate captures other, so the advisor refers to this counterpart while the
			// window stays open.
			this.ShowAdvice = delegate()
			{
				HelpAndAdvice.Advisor.OpenNegotiation(other);
			};
		}

		/// <summary>
		/// Shows a proposal received by the local side. neg.Listener goes on the left head and
		/// neg.Proposer on the right. The item panels are cleared and the style buttons disabled so
		/// the offer cannot be edited here. Close stays enabled.
		/// </summary>
		public void OpenForNew(Negotiation neg)
		{
			this.Negotiation = neg;
			NegotiationDialog.LastResponse = null;
			bool isNew = !Game.Diplomacy.IsKnown(neg.Listener, neg.Proposer);
			if(isNew)
			{
				Game.Diplomacy.SetKnown(neg.Listener, neg.Proposer);
			}

			this.InitializeUI();

			this.playerHead.Player = neg.Listener;
			this.nonPlayerHead.Player = neg.Proposer;
			if(this.nonPlayerHead.Player.Human)
			{
				this.askOpinionButton.Enabled = false;
			}

			this.StartMusic();

			// The incoming text is shown as-is; no greeting is generated for this mode.
			this.speechPanel.Message = neg.Message;

			this.DisableAllOfferButtons();
			this.itemDemandPanel.Clear();
			this.itemOfferPanel.Clear();
			this.closeButton.Enabled = true;
			this.offerPanel.NewNegotiaiton(neg, false);

			// A Response built from neg with an empty message is handed to the offer panel, with
			// the same false flag passed to NewNegotiaiton above.
			Response resp = new Response(neg, "");
			this.offerPanel.NewResponse(resp, false);

			// The right head plays Angry when the offer is a Threat or Ultimatum, and Give for
			// every other style.
			AlienHeadViewer.Animations nonHumanAnim = AlienHeadViewer.Animations.Give;
			if(neg.OfferStyle == Negotiation.OfferStyleType.Threat || neg.OfferStyle == Negotiation.OfferStyleType.Ultimatum)
			{
				nonHumanAnim = AlienHeadViewer.Animations.Angry;
			}
			this.nonPlayerHead.NextAnimation = nonHumanAnim;

			this.SetToolTips();
			this.SetBalancePos(neg);

			this.ShowAdvice = delegate()
			{
				HelpAndAdvice.Advisor.OpenNegotiation(neg);
			};
		}

		/// <summary>
		/// Applies an answer to the current Negotiation. Accept and Decline conclude it, record the
		/// statics, pick an animation and add an order for the UI player. Counter replaces
		/// Negotiation with response.CounterOffer and disables Close. Any other answer type only
		/// shows Normal.
		/// </summary>
		public void OpenForResponse(Response response)
		{
			this.DisableAllOfferButtons();
			this.itemDemandPanel.Clear();
			this.itemOfferPanel.Clear();
			// Close is disabled only while a counter-offer is on screen.
			this.closeButton.Enabled = (response.Answer != Response.ResponseType.Counter);

			AlienHeadViewer.Animations anim = AlienHeadViewer.Animations.None;
			if(response.Answer == Response.ResponseType.Accept)
			{
				this.Negotiation.Conclude(true);
				NegotiationDialog.LastResponse = response;
				NegotiationDialog.LastCompletedNegotiation = this.Negotiation;
				// When the UI player proposed, the other side is the one reacting, so
				// AcceptResponseAnim is used; otherwise AcceptedResponseAnim.
				if (this.Negotiation.Proposer == Game.UIPlayer)
					anim = this.AcceptResponseAnim();
				else
					anim = this.AcceptedResponseAnim();
				Order.AddNegotiationOrder(Game.UIPlayer, Negotiation, response.Answer);
			}
			else if(response.Answer == Response.ResponseType.Decline)
			{
				this.Negotiation.Conclude(false);
				NegotiationDialog.LastResponse = response;
				NegotiationDialog.LastCompletedNegotiation = this.Negotiation;
				if (this.Negotiation.Proposer == Game.UIPlayer)
					anim = this.RejectResponseAnim();
				else
					anim = this.RejectededResponseAnim();
				Order.AddNegotiationOrder(Game.UIPlayer, Negotiation, response.Answer);
			}
			else if(response.Answer == Response.ResponseType.Counter)
			{
				this.Negotiation = response.CounterOffer;
				// Counter mood uses the new proposer's liking of its listener: -0.5 plays Angry,
				// -0.3 plays Give.
				if(this.Negotiation.Proposer.AIPlayer.Relations.GetLiking(this.Negotiation.Listener) < -0.4)
				{
					anim = AlienHeadViewer.Animations.Angry;
				}
				else
				{
					anim = AlienHeadViewer.Animations.Give;
				}
				// An order is added for a counter only when the new proposer is a human who is not
				// local.
				if (this.Negotiation.Proposer.Human && !this.Negotiation.Proposer.LocalHuman)
				{
					Order.AddNegotiationOrder(Game.UIPlayer, Negotiation, response.Answer);
				}
			}
			else
			{
				anim = AlienHeadViewer.Animations.Normal;
			}

			// The flag passed is true only when the chain was started by a human and first sent to
			// a non-human.
			this.offerPanel.NewResponse(response, this.Negotiation.OriginalProposer.Human && !this.Negotiation.OriginalListener.Human);
			this.speechPanel.Message = response.Message;
			if(anim != AlienHeadViewer.Animations.None)
			{
				this.nonPlayerHead.NextAnimation = anim;
			}
			this.SetToolTips();
			// SetBalancePos treats a null negotiation as balanced (0.5).
			this.SetBalancePos(response.CounterOffer);

			// Clearing the negotiation comes last because the calls above still read it. After
			// this, the offer buttons stay off until the New button starts a fresh negotiation.
			if(response.Answer == Response.ResponseType.Accept || response.Answer == Response.ResponseType.Decline)
			{
				this.Negotiation = null;
			}
		}

		/// <summary>
		/// Edits a copy made with new Negotiation(neg), so changes here do not alter the received
		/// offer. InitializeUI is not called and the heads are not reassigned, so the window must
		/// already have been opened for this pair.
		/// </summary>
		public void OpenForCounter(Negotiation neg)
		{
			this.Negotiation = new Negotiation(neg);
			NegotiationDialog.LastResponse = null;
			this.speechPanel.Message = Cydato.StringDB.LOC[1563];
			this.itemOfferPanel.InitForPlayer(this.Negotiation, false);
			this.itemDemandPanel.InitForPlayer(this.Negotiation, true);
			this.offerPanel.NewNegotiaiton(this.Negotiation, true);

			this.UpdateUI();
			// The advisor gets the received negotiation, not the editable copy.
			HelpAndAdvice.Advisor.MakeCounterOffer(neg);
		}

		/// <summary>
		/// Read-only view of a sent offer. Unlike OpenForNew(Negotiation), the proposer sits on the
		/// left head and the listener on the right.
		/// </summary>
		public void OpenToShowResponse(Negotiation neg, Response res)
		{
			this.InitializeUI();
			this.DisableAllOfferButtons();
			this.itemDemandPanel.Clear();
			this.itemOfferPanel.Clear();
			this.playerHead.Player = neg.Proposer;
			this.nonPlayerHead.Player = neg.Listener;
			if(this.nonPlayerHead.Player.Human)
			{
				this.askOpinionButton.Enabled = false;
			}
			this.closeButton.Enabled = true;
			this.offerPanel.NewNegotiaiton(neg, false);
			this.speechPanel.Message = neg.Message;
			this.nonPlayerHead.NextAnimation = AlienHeadViewer.Animations.Greet;

			this.SetToolTips();
			this.SetBalancePos(neg);

			this.StartMusic();
		}

		/// <summary>
		/// Sends the current offer. LastResponse first gets a placeholder response with fixed
		/// localized text; the AI branch overwrites it with the real answer.
		/// </summary>
		public void Send()
		{
			LastResponse = new Response(this.Negotiation, Cydato.StringDB.LOC[1564]);

			this.playerHead.NextAnimation = AlienHeadViewer.Animations.Give;
			DateTime now = DateTime.Now;
			// Lets the Give animation play for up to 750 ms by pumping window messages. The 1 ms
			// sleep keeps the loop from spinning, and the loop ends early once the head reports no
			// current animation.
			while(playerHead.CurrentAnimation != AlienHeadViewer.Animations.None && DateTime.Now.Subtract(now).TotalMilliseconds < 750)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(1);
			}

			if(this.Negotiation.Listener.Human)
			{
				string mess = "";
				// A greeting is prepended only to the first offer in a chain; replies with a
				// Previous start with an empty line before the send text.
				if(this.Negotiation.Previous == null)
				{
					mess = Speech.GetGreeting(this.Negotiation.Proposer, Speech.Hint.None);
				}
				mess = mess + "\n" + this.Negotiation.GetSendText();
				this.Negotiation.Message = mess;
				// A human listener gets the offer as a player message. A remote listener also
				// needs an order, which is tagged with the Counter response type.
				this.Negotiation.Listener.AddPlayerMessage(new PMNegotiation(this.Negotiation));
				if(this.Negotiation.Listener.Remote)
				{
					Order.AddNegotiationOrder(this.Negotiation.Proposer, Negotiation, Response.ResponseType.Counter);
				}
				NotificationDialog.ShowModal(Cydato.StringDB.LOC[1565], Cydato.StringDB.LOC[1566]);
				// Setting DialogResult closes the modal window after the notification is
				// dismissed.
				this.DialogResult = DialogResult.OK;
			}
			else
			{
					// AI listeners answer at once, and the answer is shown in this same window
					// through OpenForResponse.
					Response resp = this.Negotiation.Listener.AIPlayer.Relations.RespondToOffer(this.Negotiation);
					LastResponse = resp;
					this.OpenForResponse(resp);
			}
		}

		/// <summary>
		/// Entry point for other components to refresh this window after changing the negotiation.
		/// </summary>
		public void NegotiationUpdated()
		{
			this.UpdateUI();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			if(this.Visible)
			{
				// Re-centres on every show, so each opening starts centred.
				this.CenterOnScreen();
			}
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);

			// Before InitializeUI has run the child controls are null, so layout is skipped.
			// InitializeUI's ResumeLayout triggers the first real pass.
			if(!this.initialized)
			{
				return;
			}

			// The heads take their preferred size; the other controls keep their own size and only
			// get a location from the descriptor areas.
			this.playerHead.Size = this.playerHead.PreferredSize;
			this.nonPlayerHead.Size = this.nonPlayerHead.PreferredSize;

			this.playerHead.Location = Descriptor.GetPoint("PlayerHeadPos");

			this.nonPlayerHead.Location = Descriptor.GetPoint("OtherHeadPos");

			Rectangle area = Descriptor.GetArea("OfferItemPanelArea");
			this.itemOfferPanel.Location = area.Location;

			area = Descriptor.GetArea("DemandItemPanelArea");
			this.itemDemandPanel.Location = area.Location;

			area = Descriptor.GetArea("SpeechPanelArea");
			this.speechPanel.Location = area.Location;

			area = Descriptor.GetArea("OfferPanelArea");
			this.offerPanel.Location = area.Location;

			this.closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
			this.giftButton.Location = Descriptor.GetPoint("GiftButtonPos");
			this.favorButton.Location = Descriptor.GetPoint("FavorButtonPos");
			this.threatButton.Location = Descriptor.GetPoint("ThreatButtonPos");
			this.ultimatumButton.Location = Descriptor.GetPoint("UltimatumButtonPos");
			this.askOpinionButton.Location = Descriptor.GetPoint("Negotiation_ToThinkButtonPos");
			this.currentAgreementsButton.Location = Descriptor.GetPoint("Negotiation_AgreementButtonPos");
		}

		/// <summary>
		/// Draws the static labels, both players' large symbols, the other player's name, and the
		/// status icons. Both heads must have a Player assigned, which every Open method except
		/// OpenForCounter and OpenForResponse does.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			Font fnt = this.labelTextStyle.font;
			Brush br = this.labelTextStyle.brush;

			g.DrawString(Cydato.StringDB.LOC[1567], fnt, br, this.itemOfferLabelPos);
			g.DrawString(Cydato.StringDB.LOC[1568], fnt, br, this.itemDemandLabelPos);
			g.DrawString(Cydato.StringDB.LOC[1569], fnt, br, this.Descriptor.GetPoint("OfferBalanceLabelPos"));

			g.DrawImage(playerHead.Player.Symbols.LargeSymbol, this.playerSymbolPos);
			g.DrawImage(nonPlayerHead.Player.Symbols.LargeSymbol, this.otherSymbolPos);

			TextStyle ts = this.Descriptor.GetTextStyle("PlayerNameStyle");
			Rectangle r = this.Descriptor.GetArea("PlayerNameArea");
			g.DrawString(nonPlayerHead.Player.FullNameOrContactName, ts.font, ts.brush, r, NegotiationDialog.centredFormat);

			this.DrawStatusSymbols(g);
		}

		/// <summary>
		/// Picks the status icon with war before alliance before neutral. The attitude and trust
		/// icon names end with the 1 to 5 level from GetLikingLevel and GetTrustLevel. The balance
		/// arrow is drawn only when the preference is on.
		/// </summary>
		private void DrawStatusSymbols(Graphics g)
		{
			Player p = playerHead.Player;
			Player pNP = nonPlayerHead.Player;
			string filename;
			if(Game.Diplomacy.AtWar(p, pNP))
			{
				filename = "@Icon Status 3";
			}
			else if(Game.Diplomacy.Allied(p, pNP))
			{
				filename = "@Icon Status 2";
			}
			else
			{
				filename = "@Icon Status 1";
			}

			string filename2 = "@Icon Attitude " + this.GetLikingLevel().ToString();
			string filename3 = "@Icon TrustLevel " + this.GetTrustLevel().ToString();

			Bitmap bm = Armada.imageManager.LoadFile(filename);
			Point area1Pos = Descriptor.GetArea("StatusIconArea").Location;
			g.DrawImage(bm, area1Pos);
			bm = Armada.imageManager.LoadFile(filename2);
			Point area2Pos = Descriptor.GetArea("AttitudeIconArea").Location;
			g.DrawImage(bm, area2Pos);
			bm = Armada.imageManager.LoadFile(filename3);
			Point area3Pos = Descriptor.GetArea("TrustIconArea").Location;
			g.DrawImage(bm, area3Pos);

			if(Game.Prefs.ShowNegotiationBalance)
			{
				bm = Armada.imageManager.LoadFile("@Add Arrow G_bar");
				Rectangle r = Descriptor.GetArea("BalancePointerArea");
				// The arrow is centred on the balance point along the area. With r.X 100, width
				// 200, point 0.75 and a 20-pixel arrow: 100 + 150 - 10 = 240. Its bottom edge sits
				// on the area's bottom edge.
				int x = r.X + (int)(r.Width * this.offerBalancePoint) - (bm.Width / 2);
				int y = r.Y + r.Height - bm.Height;
				g.DrawImage(bm, new Point(x, y));
			}
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			// Replaces the race music that StartMusic began with the campaign music.
			SoundManager.StartMusicSet("Campaign", 0);
		}

		/// <summary>
		/// Adds the clicked item to the negotiation. Only left clicks count, the offer panel is
		/// checked before the demand panel, and disabled items are ignored. If neither the item nor
		/// its editor yields an instance, nothing changes.
		/// </summary>
		private void ItemPanel_MouseClick(object sender, MouseEventArgs e)
		{
			if(e.Button != MouseButtons.Left)
			{
				return;
			}

			bool demanded = false;
			OfferItemBase selected = null;
			if(this.itemOfferPanel.ItemUnderMouse != null)
			{
				selected = this.itemOfferPanel.ItemUnderMouse as OfferItemBase;
			}
			else if(this.itemDemandPanel.ItemUnderMouse != null)
			{
				selected = this.itemDemandPanel.ItemUnderMouse as OfferItemBase;
				demanded = true;
			}

			if(selected == null || !selected.Enabled)
			{
				return;
			}

			OfferItemInstance instance = selected.GetItemInstance();

			if(instance == null)
			{
				instance = selected.GetInstanceFromEditor();
			}

			if(instance != null)
			{
				// A mutual obligation binds both sides, so the same instance goes into both the
				// demanded and the offered lists.
				if(instance.MutualObligation)
				{
					this.Negotiation.ItemsDemanded.Add(instance);
					this.Negotiation.ItemsOffered.Add(instance);
				}
				else if(demanded)
				{
					this.Negotiation.ItemsDemanded.Add(instance);
				}
				else
				{
					this.Negotiation.ItemsOffered.Add(instance);
				}

				// Update runs before the UI refresh so the panels and buttons read the
				// recalculated negotiation.
				this.Negotiation.Update();
				this.UpdateUI();
				this.offerPanel.NegotiationUpdated();
				this.UpdateButtons();
			}
		}

		/// <summary>
		/// Clicking the selected style returns the offer to Normal; clicking another style replaces
		/// the current one. Only one of ultimatum, threat and favor can be set at a time. The
		/// threat and favor handlers follow the same pattern.
		/// </summary>
		private void ultimatumButton_Click(object sender, EventArgs e)
		{
			if(this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Ultimatum)
			{
				this.Negotiation.OfferStyle = Negotiation.OfferStyleType.Normal;
			}
			else
			{
				this.Negotiation.OfferStyle = Negotiation.OfferStyleType.Ultimatum;
			}

			this.Negotiation.Update();
			this.UpdateUI();
		}

		private void threatButton_Click(object sender, EventArgs e)
		{
			if(this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Threat)
			{
				this.Negotiation.OfferStyle = Negotiation.OfferStyleType.Normal;
			}
			else
			{
				this.Negotiation.OfferStyle = Negotiation.OfferStyleType.Threat;
			}

			this.Negotiation.Update();
			this.UpdateUI();
		}

		private void favorButton_Click(object sender, EventArgs e)
		{
			if(this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Favor)
			{
				this.Negotiation.OfferStyle = Negotiation.OfferStyleType.Normal;
			}
			else
			{
				this.Negotiation.OfferStyle = Negotiation.OfferStyleType.Favor;
			}

			this.Negotiation.Update();
			this.UpdateUI();
		}

		private void giftButton_Click(object sender, EventArgs e)
		{
			// Gift is a separate flag toggled by the button's own selection, independent of the
			// offer style.
			this.giftButton.Selected = !this.giftButton.Selected;
			this.Negotiation.Gift = this.giftButton.Selected;

			this.Negotiation.Update();
			this.UpdateUI();
		}

		private void head_MouseClick(object sender, MouseEventArgs e)
		{
			// A single right click on either head opens the info screen for that head's player.
			if(e.Button == MouseButtons.Right && e.Clicks == 1) // Show Leader dialog
			{
				if(sender == this.nonPlayerHead)
					Game.MainGamePanel.OpenPlayerInfoScreen(this.nonPlayerHead.Player);
				else
					Game.MainGamePanel.OpenPlayerInfoScreen(this.playerHead.Player);
			}
		}
		
		private void askOpinionButton_Click(object sender, EventArgs e)
		{
			// Opens a modal opinion dialog about the right-hand player and closes it once it
			// returns.
			AskOpinionDialog aod = new AskOpinionDialog(this.nonPlayerHead.Player);
			aod.ShowDialog();
			aod.Close();
		}

		private void currentAgreementsButton_Click(object sender, EventArgs e)
		{
			// Agreements may change in the review dialog, so the negotiation is recalculated
			// afterwards.
			Game.MainGamePanel.ReviewAgreementsDialog.OpenForPlayers(this.playerHead.Player, this.nonPlayerHead.Player);
			// An answered offer leaves no negotiation to refresh.
			if(this.Negotiation == null)
			{
				return;
			}
			this.Negotiation.Update();
			this.UpdateUI();
			this.offerPanel.NegotiationUpdated();
			this.UpdateButtons();
		}

		/// <summary>
		/// Maps the right player's trust in the left player onto 1 to 5: below -0.5 is 1, below
		/// -0.2 is 2, above 0.5 is 5, above 0.2 is 4, anything else is 3. So -0.2 and 0.2 both give
		/// 3, and -0.5 gives 2.
		/// </summary>
		private int GetTrustLevel()
		{
			double level = this.nonPlayerHead.Player.AIPlayer.Relations.GetTrust(this.playerHead.Player);
			int trust = (level < -0.5) ? 1 : ((level < -0.2) ? 2 : ((level > 0.5) ? 5 : ((level > 0.2) ? 4 : 3)));
			return trust;
		}

		/// <summary>
		/// Same 1 to 5 mapping as GetTrustLevel, applied to liking. The attitude icon and its tool
		/// tip both use this value, so they always agree.
		/// </summary>
		private int GetLikingLevel()
		{
			double level = this.nonPlayerHead.Player.AIPlayer.Relations.GetLiking(this.playerHead.Player);
			int like = (level < -0.5) ? 1 : ((level < -0.2) ? 2 : ((level > 0.5) ? 5 : ((level > 0.2) ? 4 : 3)));
			return like;
		}

		/// <summary>
		/// Full refresh after any change. It reads Negotiation, including UpdateButtons' switch on
		/// its status. Invalidate repaints the icons and the balance arrow.
		/// </summary>
		private void UpdateUI()
		{
			this.offerPanel.NegotiationUpdated();
			this.UpdateButtons();
			this.itemOfferPanel.NegotiationUpdated();
			this.itemDemandPanel.NegotiationUpdated();
			this.SetToolTips();
			this.SetBalancePos(Negotiation);
			this.Invalidate();
		}

		/// <summary>
		/// Sets offerBalancePoint in 0..1 from the left player's point of view. offered holds what
		/// the left player gives up and demanded what it receives, which is why the lists swap when
		/// the left player is not the proposer. Each side's gain minus its cost is compared: a
		/// point above 0.5 means the other side gains more.
		/// </summary>
		private void SetBalancePos(Negotiation neg)
		{
			if(neg == null)
			{
				this.offerBalancePoint = 0.5f;
			}
			else
			{
				var offered = (neg.Proposer == this.playerHead.Player) ? neg.ItemsOffered : neg.ItemsDemanded;
				var demanded = (neg.Proposer == this.playerHead.Player) ? neg.ItemsDemanded : neg.ItemsOffered;

				float nonProOffered = 0f;
				float proDemandedValue = 0f;
				float nonProDemanded = 0f;
				float proOfferedValue = 0f;

				foreach(OfferItemInstance oi in offered)
				{
					//Other *desires* the item being offered by player, so value remains a *reward*
					nonProOffered += this.nonPlayerHead.Player.AIPlayer.Relations.GetItemValue(oi, true);
					//Player is *spending resources*, so value becomes a cost
					proOfferedValue += this.playerHead.Player.AIPlayer.Relations.GetItemCost(oi, false);
				}

				foreach(OfferItemInstance oi in demanded)
				{
					//Other is *spending resources* for u, so value becomes a cost
					nonProDemanded += this.nonPlayerHead.Player.AIPlayer.Relations.GetItemCost(oi, true);

					//Player *desires* the item he's demanding, so value remains a *reward*
					proDemandedValue += this.playerHead.Player.AIPlayer.Relations.GetItemValue(oi, false);
				}

				float nonProBalance = nonProOffered - nonProDemanded;
				float proBalance = proDemandedValue - proOfferedValue;

				// Sum of the larger of the two valuations on each side. It scales the difference
				// so that equal gains give 0.5.
				float max = Math.Max(nonProOffered, proOfferedValue) + Math.Max(proDemandedValue, nonProDemanded);

				// Zero when there are no items or every value and cost is zero; the pointer then
				// sits in the middle.
				if(max == 0f)
				{
					this.offerBalancePoint = 0.5f;
				}
				else
				{
					// The 500 floor keeps small deals near the centre. Offering one item worth 50
					// to the other and costing 40, with nothing demanded: nonPro is 50, pro is
					// -40, max 50 is raised to 500, and the point is 0.5 + 90/1000 = 0.59.
					if(max < 500f)
						max = 500f;
					// Larger example: nonPro 300 - 100 = 200, pro 100 - 400 = -300, max 400 + 100
					// = 500, point 0.5 + 500/1000 = 1.0. Results outside 0..1 are clamped below.
					this.offerBalancePoint = 0.5f + ((nonProBalance - proBalance) / (max * 2f));

					if(this.offerBalancePoint < 0f)
					{
						this.offerBalancePoint = 0f;
					}
					else if(this.offerBalancePoint > 1f)
					{
						this.offerBalancePoint = 1f;
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds all tool-tip areas from scratch on each call, so the status, attitude and trust
		/// tips follow the current relations and levels.
		/// </summary>
		private void SetToolTips()
		{
			this.ttManager.Clear();
			if(Game.Diplomacy.AtWar(this.playerHead.Player, this.nonPlayerHead.Player))
			{
				String warTT = Cydato.StringDB.LOC[1506];
				WarRecord warRecord = Game.Diplomacy.GetWarRecord(this.playerHead.Player, this.nonPlayerHead.Player);
				if (warRecord != null)
				{
					int turnsFightings = Game.CurrentTurn - warRecord.StartTurn;
					// A war that began this turn still reports 1 turn. The count picks between the
					// singular and plural wording.
					turnsFightings = Math.Max(1, turnsFightings);
					warTT = warTT + Cydato.StringDB.LOC[1570] + turnsFightings + (turnsFightings > 1 ? Cydato.StringDB.LOC[1571] : Cydato.StringDB.LOC[1572]);
				}
				this.ttManager.Add(warTT, Descriptor.GetArea("StatusIconArea"));
			}
			else if(Game.Diplomacy.Allied(this.playerHead.Player, this.nonPlayerHead.Player))
			{
				this.ttManager.Add(Cydato.StringDB.LOC[1573], Descriptor.GetArea("StatusIconArea"));
			}
			else
			{
				this.ttManager.Add(Cydato.StringDB.LOC[1510], Descriptor.GetArea("StatusIconArea"));
			}

			String ttText = null;
			int level = this.GetLikingLevel();
			// Levels come from the same 1 to 5 mapping used for the icon names, so each tip
			// matches its icon.
			switch(level)
			{
				case 5:
					ttText = Cydato.StringDB.LOC[1508];
					break;

				case 4:
					ttText = Cydato.StringDB.LOC[1509];
					break;

				case 3:
					ttText = Cydato.StringDB.LOC[1574];
					break;

				case 2:
					ttText = Cydato.StringDB.LOC[1512];
					break;

				case 1:
					ttText = Cydato.StringDB.LOC[1513];
					break;
			}
			this.ttManager.Add(ttText, Descriptor.GetArea("AttitudeIconArea"));

			ttText = null;
			level = this.GetTrustLevel();
			switch(level)
			{
				case 5:
					ttText = Cydato.StringDB.LOC[1575];
					break;

				case 4:
					ttText = Cydato.StringDB.LOC[1576];
					break;

				case 3:
					ttText = Cydato.StringDB.LOC[1577];
					break;

				case 2:
					ttText = Cydato.StringDB.LOC[1578];
					break;

				case 1:
					ttText = Cydato.StringDB.LOC[1579];
					break;
			}
			this.ttManager.Add(ttText, Descriptor.GetArea("TrustIconArea"));
		}

		/// <summary>
		/// Creates and wires the child controls only once, guarded by initialized. Later openings
		/// reuse the same controls and handlers.
		/// </summary>
		private void InitializeUI()
		{
			if(this.initialized)
			{
				return;
			}

			this.playerHead = new AlienHeadViewer();
			this.playerHead.ToolTipText = Cydato.StringDB.LOC[1580];
			this.playerHead.MouseClick += new MouseEventHandler(this.head_MouseClick);
			this.nonPlayerHead = new AlienHeadViewer();
			this.nonPlayerHead.ToolTipText = Cydato.StringDB.LOC[1580];
			this.nonPlayerHead.MouseClick += new MouseEventHandler(this.head_MouseClick);

			this.itemOfferPanel = new ItemSelectionPanel();
			this.itemDemandPanel = new ItemSelectionPanel();

			this.offerPanel = new OfferPanel();

			this.speechPanel = new SpeechPanel();

			this.itemOfferLabelPos = Descriptor.GetPoint("ItemOfferTextPos");
			this.itemDemandLabelPos = Descriptor.GetPoint("ItemDemandTextPos");
			this.currentStatusLabelPos = Descriptor.GetPoint("CurrentStatusTextPos");
			this.labelTextStyle = Descriptor.GetTextStyle("LabelTextStyle");

			this.playerSymbolPos = Descriptor.GetPoint("PlayerSymbolPos");
			this.otherSymbolPos = Descriptor.GetPoint("OtherSymbolPos");

			this.closeButton = new ImageButton("@DipCloseButton_Frame0", "@DipCloseButton_Frame1");
			this.closeButton.ToolTipText = Cydato.StringDB.LOC[1581];

			this.giftButton = Descriptor.CreateButton("GiftButton");
			this.giftButton.ToolTipText = Cydato.StringDB.LOC[1582];

			this.threatButton = Descriptor.CreateButton("ThreatButton");
			this.threatButton.ToolTipText = Cydato.StringDB.LOC[1583];

			this.ultimatumButton = Descriptor.CreateButton("UltimatumButton");
			this.ultimatumButton.ToolTipText = Cydato.StringDB.LOC[1584];

			this.favorButton = Descriptor.CreateButton("FavorButton");
			this.favorButton.ToolTipText = Cydato.StringDB.LOC[1585];

			this.askOpinionButton = Descriptor.CreateButton("Negotiation_ToThinkButton");
			this.askOpinionButton.ToolTipText = Cydato.StringDB.LOC[1586];

			this.currentAgreementsButton = Descriptor.CreateButton("Negotiation_AgreementButton");
			this.currentAgreementsButton.ToolTipText = Cydato.StringDB.LOC[1587];
			
			// Layout is suspended while the controls are added. initialized is set before
			// ResumeLayout so the resulting layout pass positions them instead of returning early.
			this.SuspendLayout();

			this.Controls.Add(this.playerHead);
			this.Controls.Add(this.nonPlayerHead);
			this.Controls.Add(this.itemOfferPanel);
			this.Controls.Add(this.itemDemandPanel);
			this.Controls.Add(this.offerPanel);
			this.Controls.Add(this.speechPanel);
			this.Controls.Add(this.closeButton);
			this.Controls.Add(this.giftButton);
			this.Controls.Add(this.threatButton);
			this.Controls.Add(this.ultimatumButton);
			this.Controls.Add(this.favorButton);
			this.Controls.Add(this.currentAgreementsButton);
			this.Controls.Add(this.askOpinionButton);

			this.closeButton.Click += new EventHandler(this.closeButton_Click);
			this.itemOfferPanel.MouseClick += new MouseEventHandler(this.ItemPanel_MouseClick);
			this.itemDemandPanel.MouseClick += new MouseEventHandler(this.ItemPanel_MouseClick);
			this.favorButton.Click += new EventHandler(this.favorButton_Click);
			this.threatButton.Click += new EventHandler(this.threatButton_Click);
			this.ultimatumButton.Click += new EventHandler(this.ultimatumButton_Click);
			this.giftButton.Click += new EventHandler(this.giftButton_Click);
			this.currentAgreementsButton.Click += new EventHandler(this.currentAgreementsButton_Click);
			this.askOpinionButton.Click +=new EventHandler(this.askOpinionButton_Click);

			this.initialized = true;

			this.ResumeLayout();
		}

		/// <summary>
		/// Enables style buttons by status: AskingForOffer, AskingPrice and Gift leave only the
		/// gift button on; Demand turns all on; Trade turns all on except gift; AskingOpinion and
		/// Unititialized turn all off. Selection highlights then mirror the offer style and gift
		/// flag.
		/// </summary>
		private void UpdateButtons()
		{
			switch(this.Negotiation.Status)
			{
				case Negotiation.StatusType.AskingForOffer:
					this.DisableAllOfferButtons();
					this.giftButton.Enabled = true;
					break;
				case Negotiation.StatusType.AskingOpinion:
					this.DisableAllOfferButtons();
					break;
				case Negotiation.StatusType.AskingPrice:
					this.DisableAllOfferButtons();
					this.giftButton.Enabled = true;
					break;
				case Negotiation.StatusType.Demand:
					this.EnableAllOfferButtons();
					break;
				case Negotiation.StatusType.Trade:
					this.EnableAllOfferButtons();
					this.giftButton.Enabled = false;
					break;
				case Negotiation.StatusType.Gift:
					this.DisableAllOfferButtons();
					this.giftButton.Enabled = true;
					break;
				case Negotiation.StatusType.Unititialized:
					this.DisableAllOfferButtons();
					break;
			}
			this.ultimatumButton.Selected = (this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Ultimatum);
			this.threatButton.Selected = (this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Threat);
			this.favorButton.Selected = (this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Favor);
			this.giftButton.Selected = this.Negotiation.Gift;
		}

		private void DisableAllOfferButtons()
		{
			EnableAllOfferButtons(false);
		}

		private void EnableAllOfferButtons()
		{
			EnableAllOfferButtons(true);
		}

		private void EnableAllOfferButtons(bool value)
		{
			// The buttons are null until InitializeUI runs. giftButton stands for all four because
			// they are created together.
			if(this.giftButton != null)
			{
				this.giftButton.Enabled = value;
				this.favorButton.Enabled = value;
				this.threatButton.Enabled = value;
				this.ultimatumButton.Enabled = value;
			}
		}

		private void StartMusic()
		{
			// Music follows the right-hand player's race.
			Race race = this.nonPlayerHead.Player.Race;
			string music = race.Sounds.Music;
			SoundManager.StartMusicSet(music, 0, false);
		}

		/// <summary>
		/// Reaction of the listener when the UI player's offer is declined. Ultimatum plays
		/// VeryAngry and Threat plays Angry. Otherwise the listener's liking of the proposer
		/// decides: below -0.5 is VeryAngry, below -0.2 is Angry, else Normal. For example, -0.3
		/// gives Angry.
		/// </summary>
		private AlienHeadViewer.Animations RejectResponseAnim()
		{
			AlienHeadViewer.Animations anim;

			if (this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Ultimatum)
			{
				anim = AlienHeadViewer.Animations.VeryAngry;
			}
			else if (this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Threat)
			{
				anim = AlienHeadViewer.Animations.Angry;
			}
			else if (this.Negotiation.Listener.AIPlayer.Relations.GetLiking(this.Negotiation.Proposer) < -0.5)
			{
				anim = AlienHeadViewer.Animations.VeryAngry;
			}
			else if (this.Negotiation.Listener.AIPlayer.Relations.GetLiking(this.Negotiation.Proposer) < -0.2)
			{
				anim = AlienHeadViewer.Animations.Angry;
			}
			else
			{
				anim = AlienHeadViewer.Animations.Normal;
			}
			return anim;
		}

		/// <summary>
		/// Used when the UI player declined another's offer. Ultimatum plays VeryAngry and Threat
		/// plays Angry. Otherwise the proposer's liking of the listener below -0.2 gives Angry,
		/// else Normal.
		/// </summary>
		private AlienHeadViewer.Animations RejectededResponseAnim()
		{
			AlienHeadViewer.Animations anim;

			if	(this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Ultimatum)
			{
				anim = AlienHeadViewer.Animations.VeryAngry;
			}
			else if (this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Threat)
			{
				anim = AlienHeadViewer.Animations.Angry;
			}
			else if (this.Negotiation.Proposer.AIPlayer.Relations.GetLiking(this.Negotiation.Listener) < -0.2)
			{
				anim = AlienHeadViewer.Animations.Angry;
			}
			else
			{
				anim = AlienHeadViewer.Animations.Normal;
			}
			return anim;
		}

		/// <summary>
		/// Used when the UI player accepted another's offer: Happy if the proposer's liking of the
		/// listener exceeds 0.2, else Normal.
		/// </summary>
		private AlienHeadViewer.Animations AcceptedResponseAnim()
		{
			AlienHeadViewer.Animations anim;

			if (this.Negotiation.Proposer.AIPlayer.Relations.GetLiking(this.Negotiation.Listener) > 0.2)
			{
				anim = AlienHeadViewer.Animations.Happy;
			}
			else
			{
				anim = AlienHeadViewer.Animations.Normal;
			}
			return anim;
		}

		/// <summary>
		/// Listener's reaction when accepting the UI player's offer. Ultimatum plays Sad and Threat
		/// plays Angry, ahead of the gift and liking checks. A gift, or liking of the proposer
		/// above 0.2, gives Happy; otherwise Normal.
		/// </summary>
		private AlienHeadViewer.Animations AcceptResponseAnim()
		{
			AlienHeadViewer.Animations anim;

			if (this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Ultimatum)
			{
				anim = AlienHeadViewer.Animations.Sad;
			}
			else if (this.Negotiation.OfferStyle == Negotiation.OfferStyleType.Threat)
			{
				anim = AlienHeadViewer.Animations.Angry;
			}
			else if (this.Negotiation.Gift)
			{
				anim = AlienHeadViewer.Animations.Happy;
			}
			else if (this.Negotiation.Listener.AIPlayer.Relations.GetLiking(this.Negotiation.Proposer) > 0.2)
			{
				anim = AlienHeadViewer.Animations.Happy;
			}
			else
			{
				anim = AlienHeadViewer.Animations.Normal;
			}
			return anim;
		}

		#region ISubControlToolTip Members

		/// <summary>
		/// Hit tests against the rectangles that SetToolTips last registered.
		/// </summary>
		public IAutoToolTip GetSubArea(Point p)
		{
			return ttManager.GetSubArea(p);
		}
		public string ToolTipText { get; set; }

		#endregion				

		#region Fields
		/// <summary>
		/// Left head. It is the local or proposing side depending on the Open method, and
		/// SetBalancePos takes its point of view.
		/// </summary>
		AlienHeadViewer playerHead;
		/// <summary>
		/// Right head, the counterpart whose race music, name and relation icons are shown.
		/// </summary>
		AlienHeadViewer nonPlayerHead;

		ItemSelectionPanel itemOfferPanel;
		ItemSelectionPanel itemDemandPanel;

		OfferPanel offerPanel;
		SpeechPanel speechPanel;

		ImageButton closeButton;
		ImageButton giftButton;
		ImageButton threatButton;
		ImageButton ultimatumButton;
		ImageButton favorButton;
		ImageButton askOpinionButton;
		ImageButton currentAgreementsButton;

		Point itemOfferLabelPos;
		Point itemDemandLabelPos;
		Point currentStatusLabelPos;

		/// <summary>
		/// Created with the window, so GetSubArea works even before InitializeUI runs.
		/// </summary>
		ToolTipAreaManager ttManager = new ToolTipAreaManager();

		TextStyle labelTextStyle;

		Point playerSymbolPos;
		Point otherSymbolPos;

		/// <summary>
		/// Set once by InitializeUI. OnLayout and InitializeUI itself read it.
		/// </summary>
		bool initialized;
		/// <summary>
		/// Position of the balance arrow as a fraction of its area: 0.5 is even, and the value
		/// stays clamped to 0..1.
		/// </summary>
		float offerBalancePoint;
		#endregion
	}
}
