// -------------------------------------------------------------------------------------
// Results of a completed battle. I generally wanted to replicate EndBattle.PAS as fully
// as possible. I decided to also include kills.
// -------------------------------------------------------------------------------------

using System;
using System.Collections.Generic;

using Armada2526.CoreTypes;
using Armada2526.CoreGame;

namespace Armada2526.Battle
{
	/// <summary>
	/// Tallies per-team counts of a battle's military objects and records its outcome. AddObject
	/// must be called for each object before ObjectKilled or ObjectSurrenders mention it, because
	/// those methods look up existing categories and update them without creating any. Each event
	/// updates three views of the object's team: a list of categories keyed by type and cargo, a
	/// list that also keys on the owning player, and a team-wide Summary. SetResult stores the
	/// winner's team slot, from which the winning and losing players' indices are derived, and
	/// players are kept as indices resolved through Game.players.
	/// </summary>
	[Serializable]
	internal class BattleResults
	{
		#region Constructor and Data

		private List<SummaryByObjectType>[] _summaryByTypeAndPlayer;
		private List<SummaryByObjectType>[] _summaryByType;
		private Summary[] _teamSummary;
		private Status _currentStatus;
		/// <summary>
		/// Team slot of the winner, or -1 after a drawn result; it stays 0 until SetResult runs, so
		/// read it together with CurrentStatus as AttackerWon does.
		/// </summary>
		private int _winner;

		/// <summary>
		/// Not serialized, so after deserialization only the stored indices remain, while the
		/// Winner setter reads team data through this reference.
		/// </summary>
		[NonSerialized]
		private Battle _battle;
		/// <summary>
		/// Player indices rather than Player references; the properties below resolve them through
		/// Game.players on each read.
		/// </summary>
		private int _attackerIndex;
		private int _defenderIndex;
		private int _winnerIndex;
		private int _loserIndex;

		public BattleResults(Battle b)
		{
			int teams = b.Teams.Length;
			_battle = b;
			// Team slot 0 is taken as the attacker and slot 1 as the defender, so the battle needs
			// at least two teams.
			_attackerIndex = b.Teams[0].Player.Index;
			_defenderIndex = b.Teams[1].Player.Index;
			ColonyBattle = b.Colony != null;

			TeamPlayerIndices = new int[2];
			TeamPlayerIndices[0] = b.Teams[0].Player.Index;
			TeamPlayerIndices[1] = b.Teams[1].Player.Index;

			// Each array has one slot per team and is indexed by MilitaryObject.Team in the
			// methods below.
			_summaryByTypeAndPlayer = new List<SummaryByObjectType>[teams];
			_summaryByType = new List<SummaryByObjectType>[teams];
			_teamSummary = new Summary[teams];

			for (int i = 0; i < teams; i++)
			{
				_summaryByTypeAndPlayer[i] = new List<SummaryByObjectType>();
				_summaryByType[i] = new List<SummaryByObjectType>();
				_teamSummary[i] = new Summary();
			}
		}

		public List<SummaryByObjectType>[] SummaryByTypeAndPlayer
		{
			get { return _summaryByTypeAndPlayer; }
		}

		public List<SummaryByObjectType>[] SummaryByType
		{
			get { return _summaryByType; }
		}

		public Summary[] TeamSummary
		{
			get { return _teamSummary; }
		}

		public Status CurrentStatus
		{
			get { return _currentStatus; }
			protected set { _currentStatus = value; }
		}

		public int Winner
		{
			get { return _winner; }
			protected set
			{
				_winner = value;

				if (value != -1)
				{
					// With two teams, 1 - _winner picks the other slot: winner 1 gives loser slot
					// 0. A draw (-1) leaves both indices unchanged.
					_winnerIndex = _battle.Teams[_winner].Player.Index;
					_loserIndex = _battle.Teams[1-_winner].Player.Index;

				}
			}
		}

		public bool AttackerWon
		{
			get
			{
				// True only for a decided result won by team slot 0, the attacker; a draw or an
				// unresolved battle gives false.
				return (CurrentStatus == Status.Won && Winner == 0);
			}
		}

		public Player Attacker
		{
			get { return Game.players[_attackerIndex]; }
		}

		public Player Defender
		{
			get { return Game.players[_defenderIndex]; }
		}

		public Player WinningPlayer
		{
			get { return Game.players[_winnerIndex];  }
		}

		public Player Loser
		{
			get { return Game.players[_loserIndex]; }
		}

		public bool ColonyBattle { get; private set; }
		public int[] TeamPlayerIndices { get; private set;}
				
		#endregion

		#region Data Classes

		[Serializable]
		public class Summary
		{
			public int	initial ;
			public int	surviving ;					// includes occupied ships
			public int	destroyed ;
			public int	kills ;
			public int	surrendered ;
			/// <summary>
			/// Sum of the ConstructionCost of enemy objects destroyed; it is filled per category in
			/// ObjectKilled but not in the team summary.
			/// </summary>
			public int	killValue ;

			
			public Summary()
			{ }
		}

		[Serializable]
		public class SummaryByObjectType : Summary
		{
			public MilitaryProductionItem type;
			public CargoItem cargo;
			/// <summary>
			/// -1 means no player filter; any other value is an index into Game.players.
			/// </summary>
			private int _playerIndex;

			/// <summary>
			/// With considerPlayer false owningPlayer stays null, so Matches ignores the owner;
			/// cargo is captured only for BShip objects.
			/// </summary>
			public SummaryByObjectType(MilitaryObject mo, bool considerPlayer)
			{
				type = mo.Type;
				
				if (considerPlayer)
				{
					owningPlayer = mo.Player;
				}
				else
				{
					owningPlayer = null;
				}

				if (mo is BShip)
				{
					BShip bsh = mo as BShip;
					cargo = bsh.Cargo;
				}
			}

			public bool Matches(MilitaryObject mo)
			{
				// check types
				if (mo.Type != type)
					return false;

				// if we have cargo listed, check it
				if (mo is BShip)
				{
					BShip bsh = mo as BShip;

					// A category without cargo matches only ships that also carry none.
					if (cargo == null)
					{
						if (bsh.Cargo != null)
							return false;
					}
					else if (!cargo.Equals(bsh.Cargo))
						return false;
				}

				// if we are doing player comparison, check it
				if (owningPlayer != null)
				{
					// Players are compared by ShortName, not by reference or index.
					if (mo.Player.ShortName != owningPlayer.ShortName)
						return false;
				}

				// matches
				return true;
			}


			public Player owningPlayer
			{
				// Resolves the stored index through Game.players on every read; -1 yields null.
				get { return _playerIndex == -1 ? null : Armada2526.CoreGame.Game.players[_playerIndex]; }
				set
				{
					if (value == null)
						_playerIndex = -1;
					else
						_playerIndex = value.Index;
				}
			}
		}

		public enum Status
		{
			Unresolved,
			Won,
			Draw
		}

		#endregion

		#region Functions and Methods

		public void AddObject(MilitaryObject mo)
		{
			// The first list holds player-agnostic categories (considerPlayer false) and the
			// second player-specific ones. Example: two identical ships of one player on team 0
			// give one entry in each list with initial 2 and surviving 2, and the team summary
			// also reads 2.
			SummaryByObjectType byTypeAndPlayer = FindCategory(SummaryByType[mo.Team], mo);

			if (byTypeAndPlayer == null)
			{
				byTypeAndPlayer = new SummaryByObjectType(mo, false);
				SummaryByType[mo.Team].Add(byTypeAndPlayer);
			}

			byTypeAndPlayer.initial++;
			byTypeAndPlayer.surviving++;


			SummaryByObjectType byType = FindCategory(SummaryByTypeAndPlayer[mo.Team], mo);

			if (byType == null)
			{
				byType = new SummaryByObjectType(mo, true);
				SummaryByTypeAndPlayer[mo.Team].Add(byType);
			}

			byType.initial++;
			byType.surviving++;
			TeamSummary[mo.Team].initial++;
			TeamSummary[mo.Team].surviving++;
		}

		public void ObjectKilled(MilitaryObject killed, MilitaryObject killer)
		{
			// now that they are dead, mark down firepower knocked out
			SummaryByObjectType byTypeAndPlayer = FindCategory(SummaryByType[killed.Team], killed);
			// The categories are expected to exist from AddObject. Moving one from surviving to
			// destroyed keeps initial = surviving + destroyed + surrendered.
			byTypeAndPlayer.surviving--;
			byTypeAndPlayer.destroyed++;

			SummaryByObjectType byType = FindCategory(SummaryByTypeAndPlayer[killed.Team], killed);
			byType.surviving--;
			byType.destroyed++;

			TeamSummary[killed.Team].destroyed++;
			TeamSummary[killed.Team].surviving--;

			// if a valid killer, add his kill and kill value
			if (killer != null)
			{
				// Kills against the killer's own team are not credited. The killer's categories
				// get the count and the victim's ConstructionCost, while the team summary gets
				// only the count.
				if (killer.Team != killed.Team)
				{
					byTypeAndPlayer = FindCategory(SummaryByType[killer.Team], killer);
					byTypeAndPlayer.kills++;
					byTypeAndPlayer.killValue += killed.Type.ConstructionCost;

					byType = FindCategory(SummaryByTypeAndPlayer[killer.Team], killer);
					byType.kills++;
					byType.killValue += killed.Type.ConstructionCost;

					TeamSummary[killer.Team].kills++;
				}
			}
		}

		public void ObjectSurrenders(MilitaryObject mo)
		{
			SummaryByObjectType byTypeAndPlayer = FindCategory(SummaryByType[mo.Team], mo);
			// Same bookkeeping as a kill, but the object moves from surviving to surrendered and
			// no killer is credited.
			byTypeAndPlayer.surviving--;
			byTypeAndPlayer.surrendered++;

			SummaryByObjectType byType = FindCategory(SummaryByTypeAndPlayer[mo.Team], mo);
			byType.surviving--;
			byType.surrendered++;

			TeamSummary[mo.Team].surrendered++;
			TeamSummary[mo.Team].surviving--;

		}


		public void SetResult(int winner)
		{
			// -1 marks a draw; any other value is a team slot and yields Won. The status is set
			// before Winner, whose setter derives the winner and loser indices.
			if (winner == -1)
				CurrentStatus = Status.Draw;
			else
				CurrentStatus = Status.Won;

			Winner = winner;
		}

		/// <summary>
		/// Linear search that returns the first category whose Matches accepts the object, or null
		/// if none does.
		/// </summary>
		private SummaryByObjectType FindCategory(List<SummaryByObjectType> lst, MilitaryObject mo)
		{
			foreach (var item in lst)
			{
				if (item.Matches(mo))
					return item;
			}

			return null;
		}
		
		#endregion
	}
}
