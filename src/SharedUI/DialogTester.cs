/*
 * A debug dialog gives one button per test, and each test opens a game dialog or builds sample
 * game state. All buttons share one click handler that picks the action by comparing the sender.
 * The tests use global game data and assume at least two players, a first colony and technology
 * items up to index 77. Several tests change the live game: they add ships, declare wars, register
 * obligations, create and remove covert agents, and add player messages. When no test player is
 * given, the handlers fall back to player 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Armada2526.CoreTypes;
using Armada2526.CampaignUI;
using Armada2526.CoreGame;
using Armada2526.Diplomacy;
using Armada2526.Diplomacy.UI;
using Armada2526.Campaign;
using Cydato;

namespace Armada2526.SharedUI
{
    class DialogTester : DescriptorDialog
    {
        /// <summary>
        /// This holds the wrapper form from MockDialogForComponent so that the key handler can
        /// close it.
        /// </summary>
        ArmadaDialog testDialog;
        Button okButton, confirmDlgButton, NegotiationButton, 
            notificationButton, colonyOptionsButton, 
            resolveBattleButton, locationEventMessage, 
            playerEliminated, otherPlayerEliminated, playerWins, gameOver,
			espionageResult;

        /// <summary>
        /// The test player may be null, and each handler then uses Game.players[0].
        /// </summary>
        Player testPlayer;


        public DialogTester(Player p)
            : base("DialogTester")
        {
            testPlayer = p;
        }

        /// <summary>
        /// base.OnLoad runs first so the descriptor's graphics are loaded before the buttons are
        /// added on top. The test buttons sit in a column at x=50, starting at y=20 and stepping 40
        /// pixels, so the eleventh lands at y=420.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Layout is suspended while the controls are added and is resumed once at the end.
            this.SuspendLayout();

            okButton = new Button();
            okButton.Text = "OK";
            // A button with a DialogResult closes the form when it is shown modally, so OK needs
            // no click handler.
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = Descriptor.GetPoint("OkButtonPos");
            this.Controls.Add(okButton);

            Point p = new Point(50, 20);
            confirmDlgButton = new Button();
            confirmDlgButton.Text = "Confirmation";
            confirmDlgButton.Location = p;
            this.Controls.Add(confirmDlgButton);
            confirmDlgButton.Click += Button_Click;

            p.Y += 40;
            NegotiationButton = new Button();
            NegotiationButton.Text = "Negotiation";
            NegotiationButton.Location = p;
            this.Controls.Add(NegotiationButton);
            NegotiationButton.Click += Button_Click;

            p.Y += 40;
            notificationButton = new Button();
            notificationButton.Text = "Notification";
            notificationButton.Location = p;
            this.Controls.Add(notificationButton);
            notificationButton.Click += Button_Click;

            p.Y += 40;
            colonyOptionsButton = new Button();
            colonyOptionsButton.Text = "Attacker Colony Options";
            colonyOptionsButton.Location = p;
            this.Controls.Add(colonyOptionsButton);
            colonyOptionsButton.Click += Button_Click;

            p.Y += 40;
            resolveBattleButton = new Button();
            resolveBattleButton.Text = "Resolve Battle";
            resolveBattleButton.Location = p;
            this.Controls.Add(resolveBattleButton);
            resolveBattleButton.Click += Button_Click;


            p.Y += 40;
            locationEventMessage = new Button();
            locationEventMessage.Text = "Player Location Message";
            locationEventMessage.Location = p;
            this.Controls.Add(locationEventMessage);
            locationEventMessage.Click += Button_Click;

            p.Y += 40;
            playerEliminated = new Button();
            playerEliminated.Text = "Player Eliminated";
            playerEliminated.Location = p;
            // This button is widened to 200 and keeps its default height.
            playerEliminated.Size = new Size(200, playerEliminated.Size.Height);
            this.Controls.Add(playerEliminated);
            playerEliminated.Click += Button_Click;

            p.Y += 40;
            otherPlayerEliminated = new Button();
            otherPlayerEliminated.Text = "Other Player Eliminated";
            otherPlayerEliminated.Location = p;
            otherPlayerEliminated.Size = new Size(200, otherPlayerEliminated.Size.Height);
            this.Controls.Add(otherPlayerEliminated);
            otherPlayerEliminated.Click += Button_Click;

            p.Y += 40;
            playerWins = new Button();
            playerWins.Text = "Player Wins";
            playerWins.Location = p;
            this.Controls.Add(playerWins);
            playerWins.Click += Button_Click;

            p.Y += 40;
            gameOver = new Button();
            gameOver.Text = "Game Over";
            gameOver.Location = p;
            this.Controls.Add(gameOver);
            gameOver.Click += Button_Click;

			p.Y += 40;
			espionageResult = new Button();
			espionageResult.Text = "Espionage Result";
			espionageResult.Location = p;
			this.Controls.Add(espionageResult);
			espionageResult.Click += Button_Click;

            p.Y += 40;

            this.ResumeLayout();

            // Centring happens after the buttons are added, using the size already taken from the
            // descriptor.
            CenterOnScreen();
        }

        private void Button_Click(object sender, EventArgs e)
        {
            // Each check is independent, and a sender matches at most one button.
            if (sender == confirmDlgButton)
            {
                ConfirmationDialog.Show("Test Title", "This is a test message\nLine 2\nLine3");
            }

            if (sender == NegotiationButton)
            {
                NegotiationDialog nd = new NegotiationDialog();
                // The negotiation opens between the test player, or player 0, and player 1.
                Player p = testPlayer == null ? Game.players[0] : testPlayer;
                nd.OpenForNew(p, Game.players[1]);

                nd.Owner = (Form)Armada.Form;
                nd.CenterOnScreen();
                nd.ShowDialog();
            }

            if (sender == notificationButton)
            {
                NotificationDialog.Show("Test Title", "This is a test notification message\nWith two lines");
            }

            if (sender == colonyOptionsButton)
            {
                AttackerColonyOptions opt = new AttackerColonyOptions();
                // The colony options panel is tested against the first colony in the global list.
                AttackerColonyActionPanel acp = new AttackerColonyActionPanel(opt, Colony.Colonies[0]);
                acp.CenterOnScreen();
                acp.ShowDialog();
                acp.Close();
            }

            if (sender == resolveBattleButton)
            {
                TestResolveBattle();
            }

            if (sender == locationEventMessage)
            {
                string desc = "Your colony was attacked and 57 population were killed";
                // The event is placed at player 0's capital. It is added to the UI player's
                // messages only when a UI player exists, and it is opened directly either way.
                PMLocationEvent pm = new PMLocationEvent("Colony Attacked", desc,
                    Game.players[0].Capital.Pos);
                if (Game.UIPlayer != null) Game.UIPlayer.AddPlayerMessage(pm);
                pm.Open();
            }

            if (sender == playerEliminated || 
                sender == otherPlayerEliminated)
            {
                Player player = this.testPlayer != null ? this.testPlayer : Game.players[0];
                // The flag is true only for the Player Eliminated button, so one dialog class
                // covers both the player's own elimination and another player's.
                PlayerEliminatedDialog ped = new PlayerEliminatedDialog(player, sender == playerEliminated);
                ped.ShowDialog();
                ped.Close();
            }

            if (sender == playerWins)
            {
                Player player = this.testPlayer != null ? this.testPlayer : Game.players[0];
                PlayerWonDialog pwd = new PlayerWonDialog(player, true);
                pwd.ShowDialog();
                pwd.Close();
            }

            if (sender == gameOver)
            {
                Player player = this.testPlayer != null ? this.testPlayer : Game.players[0];
                GameOverDialog ged = new GameOverDialog(player);
                ged.ShowDialog();
                ged.Close();
            }

			if (sender == espionageResult)
			{
				Player player = this.testPlayer != null ? this.testPlayer : Game.players[0];

				Bitmap pic = Armada.imageManager.LoadFile("@SpyIcon");

				// The result message is shown first, using the player's index, before the spy
				// messages are built.
				EspionageResultMessage erm = new EspionageResultMessage(StringDB.LOC[1974], StringDB.LOC[1987], 
					player.Index, 0, pic);
				erm.ShowDialog();
				erm.Close();

				// The spy owner is the other of players 0 and 1. For a player with Index 0 it is
				// players[1]; for any other index it is players[0].
				Player spyOwner = Game.players[player.Index == 0 ? 1 : 0];
				Colony target = spyOwner.Capital;
				CovertAgent.CreateSpy(player, target);
				// The code takes the newest agent as the last entry in the target's list, then
				// removes it from both lists so that it only serves to build the messages below.
				CovertAgent ca = target.CovertAgents[target.CovertAgents.Count-1];

				target.CovertAgents.Remove(ca);
				player.CovertAgents.Remove(ca);

				PMAgentCaught caught = new PMAgentCaught(ca, 1, false);
				player.AddPlayerMessage(caught);

				// The technology items at indexes 0 and 34 are used, so the list must hold at
				// least 35 items.
				PMSpyDiscoversTech sp1 = new PMSpyDiscoversTech(ca, TechnologyItem.Items[0], false);
				player.AddPlayerMessage(sp1);

				PMSpyDiscoversTech sp2 = new PMSpyDiscoversTech(ca, TechnologyItem.Items[34], true);
				player.AddPlayerMessage(sp2);

				// The roles now swap: the spy owner's agent is placed at the player's capital, but
				// the messages still go to the player.
				target = player.Capital;
				CovertAgent.CreateSpy(spyOwner, target);
				ca = target.CovertAgents[target.CovertAgents.Count-1];

				target.CovertAgents.Remove(ca);
				spyOwner.CovertAgents.Remove(ca);

				PMAgentCaught caught2 = new PMAgentCaught(ca, 1, true);
				player.AddPlayerMessage(caught2);

				// This message uses technology item 77, so the list must hold at least 78 items.
				PMTechStolen ts = new PMTechStolen(ca, TechnologyItem.Items[77]);
				player.AddPlayerMessage(ts);

				// The covert unit type is looked up by its ID, and Find gives null when no type
				// has that ID.
				GroundUnitType gu = GroundUnitType.Types.Find(x => x.ID == "Special Forces");

				CovertAgent.CreateCovertUnit(spyOwner, target, gu);
				ca = target.CovertAgents[target.CovertAgents.Count - 1];

				target.CovertAgents.Remove(ca);
				spyOwner.CovertAgents.Remove(ca);

				PMAgentCaught caught3 = new PMAgentCaught(ca, 1, true);
				player.AddPlayerMessage(caught3);
			}
        }

        /// <summary>
        /// Simulates the battle resolution process after done
        /// </summary>
        private void TestResolveBattle()
        {
            // The first ship type is used for every test ship. Up to four pending battles are
            // built, numbered 0 to 3 in the order they are added.
            ShipType shipType = ShipType.Types[0];


            // Create some pending battles
            List<BattleResolver.PendingBattleDescription> pendingBattles = new List<BattleResolver.PendingBattleDescription>();

            // Battle 1 - player 0 attacks player 1
            SPos loc = Game.players[0].Capital.Pos;
            List<Player> p1 = new List<Player>();
            List<Player> p2 = new List<Player>();
            p1.Add(Game.players[0]);
            p2.Add(Game.players[1]);
            BattleResolver.PendingBattleDescription pb = 
                new BattleResolver.PendingBattleDescription(0, loc, p1, p2);
            pendingBattles.Add(pb);

            // Battle 2 - player 1 attacks player 0
            loc = Game.players[1].Capital.Pos;
            p1 = new List<Player>();
            p2 = new List<Player>();
            p1.Add(Game.players[1]);
            p2.Add(Game.players[0]);
            pb = new BattleResolver.PendingBattleDescription(1, loc, p1, p2);
            pendingBattles.Add(pb);

            // Battle 3 - these people are at war with each other still because they didn't do peace...
            loc = new SPos(0, 0);
            p1 = new List<Player>();
            p2 = new List<Player>();
            p1.Add(Game.players[0]);
            p2.Add(Game.players[1]);
            // One ship each for players 0 and 1 at (0,0) gives the third battle combatants away
            // from any capital.
            Fleet.AssignToFleet(new Ship(shipType, Game.players[0], loc));
            Fleet.AssignToFleet(new Ship(shipType, Game.players[1], loc));
            pb = new BattleResolver.PendingBattleDescription(2, loc, p1, p2);
            pendingBattles.Add(pb);

            // The fourth battle runs only with at least four players. It places the alliance of
            // players 0 and 3 against players 1 and 2 at player 2's capital and adds ships for
            // players 0, 1 and 3. Players 0 and 3 declare war on player 2, and a defensive
            // alliance obligation between 0 and 3 is registered.
            if (Game.players.Count >= 4)
            {
                // Battle 4 - one alliance fights another
                loc = Game.players[2].Capital.Pos;
                p1 = new List<Player>();
                p2 = new List<Player>();
                p1.Add(Game.players[0]);
                p1.Add(Game.players[3]);
                p2.Add(Game.players[1]);
                p2.Add(Game.players[2]);

                // Put some ships in the battle
                Fleet.AssignToFleet(new Ship(shipType, Game.players[0], loc));
                Fleet.AssignToFleet(new Ship(shipType, Game.players[1], loc));
                Fleet.AssignToFleet(new Ship(shipType, Game.players[3], loc));

                Game.Diplomacy.DeclareWar(Game.players[0], Game.players[2], loc,
                    WarRecord.Reason.TestAndDebug);
                Game.Diplomacy.DeclareWar(Game.players[3], Game.players[2], loc,
                    WarRecord.Reason.TestAndDebug);

                Negotiation neg = new Negotiation(Game.players[0], Game.players[3]);
                // Add some negotiation items in
                InstanceNonAggression ina = new InstanceNonAggression(10, Game.players[0], Game.players[3]);
                InstanceDefensiveAlliance ida = new InstanceDefensiveAlliance(Game.players[0], Game.players[3], neg);
                neg.ItemsOffered.Add(ina);
                // Each item is added to both the offered and the demanded lists of the same
                // negotiation.
                neg.ItemsDemanded.Add(ina);
                neg.ItemsOffered.Add(ida);
                neg.ItemsDemanded.Add(ida);
                Game.Diplomacy.AddObligation(new ObligationDefensiveAlliance(Game.players[0], Game.players[3], 10, neg));

                pb = new BattleResolver.PendingBattleDescription(3, loc, p1, p2);
                pendingBattles.Add(pb);
            }

            // Open the UI
            BattleResolutionPanel brp = new BattleResolutionPanel();
            // The panel is given the battles before it is wrapped, and the wrapping dialog blocks
            // until it closes.
            brp.Open(pendingBattles);

            MockDialogForComponent(brp); // Show it
        }

        private void MockDialogForComponent(Control com)
        {
            // The hosting ArmadaDialog is sized to the control, and ShowDialog blocks until it
            // closes. KeyPreview lets any key press reach testDialog_KeyPress even when a child
            // control has focus.
            testDialog = new ArmadaDialog(com.Size, false);
            testDialog.Controls.Add(com);
            testDialog.KeyPress += testDialog_KeyPress;
            com.VisibleChanged += com_VisibleChanged;
            testDialog.CenterOnScreen();
            testDialog.KeyPreview = true;
            testDialog.ShowDialog();
        }

        private void testDialog_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Any key sets the result to OK, which ends the modal ShowDialog of the wrapper.
            if (this.testDialog != null) this.testDialog.DialogResult = DialogResult.OK;
        }

        private void com_VisibleChanged(object sender, EventArgs e)
        {

        }
    }
}
