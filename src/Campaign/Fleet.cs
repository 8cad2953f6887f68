/*
 * Groups a player's ships on the campaign map into fleets that move, merge and report as one unit.
 * All fleets share one static grid. Each fleet holds its ships as a singly linked chain through
 * Ship.NextShip. Each grid square holds its fleets as a chain through nextFleet, sorted by
 * uniqueTag, while FleetList keeps every fleet ordered by creation turn and then tag. A move
 * begins with PrepareForMovement building a MovePath; UpdateMovement or MoveOneSquare then steps
 * along it, and MoveFleetTo relinks the fleet into its new square. After movement,
 * UpdateFleetsAfterMovemet drops empty fleets, ends wormhole exploration and merges compatible
 * fleets square by square, and the sync methods turn the on-map fleets into bytes so two peers can
 * compare them.
 */
using System;
using System.IO;
using System.Collections;
using Cydato;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using Armada2526.CampaignUI;
using SlimDX.Direct3D9;
using System.Drawing;
using System.Collections.Generic;
using Armada2526.HelpAndAdvice;

namespace Armada2526.Campaign
{
	/// <summary>
	/// Marked serialisable, except for _animData, which is not saved and is rebuilt by
	/// PrepareForAnimation.
	/// </summary>
	[Serializable]
	internal class Fleet : IEnumerable<Ship>
	{
		/// <summary>
		/// Filter used by MatchesAction and GetFleetSymbolIndex. A fleet exploring a wormhole
		/// counts as Moving even when Pos equals Destination.
		/// </summary>
		public enum FleetAction
		{
			Any,
			Moving,
			NotMoving
		}
		/// <summary>
		/// Relation of a fleet's owner to an observing player. Enemy and Neutral are decided by
		/// Game.Diplomacy, and the static filters below apply them slightly differently.
		/// </summary>
		public enum FleetRelation
		{
			Own,
			NotOwn,
			Enemy,
			Neutral
		}

		/// <summary>
		/// Ship-count thresholds for FleetSizeIconForShip. A count reaches a size when it is
		/// greater than or equal to that size's value.
		/// </summary>
		public enum FleetSizes
		{
			Tiny = 1, Small = 6, Medium = 14, Large = 36, Huge = 64
		}
		/// <summary>
		/// Owning player; compared by reference in every ownership test in this class.
		/// </summary>
		private Player player;
		
		/// <summary>
		/// Current square. It is also the key into FleetMap, so it must not change while the fleet
		/// is linked there except through MoveFleetTo.
		/// </summary>
		private SPos pos;
		/// <summary>
		/// Target square; AddShip copies it onto each ship added.
		/// </summary>
		private SPos destination;

		/// <summary>
		/// AddToFleetMap keeps this chain sorted by ascending uniqueTag; null ends it.
		/// </summary>
		private Fleet nextFleet;	// Used for linked list of fleets in a square. Only valid when "onFleetMap" is true

		/// <summary>
		/// Head of the ship chain. AddShip appends at the tail, so ships keep the order they were
		/// added in.
		/// </summary>
		private Ship firstShip;		// First ship in this fleet

		/// <summary>
		/// Kept in step with the chain by AddShip and RemoveShip. Reaching zero takes the fleet off
		/// the map but leaves it in FleetList until RemoveEmptyFleets.
		/// </summary>
		private int numShips;

		//  Control
		public const int UNASSIGNED_SPEED = 1000000;

		/// <summary>
		/// True between AddToFleetMap and RemoveFromFleetMap, meaning the fleet is linked into the
		/// chain of FleetMap[Pos].
		/// </summary>
		private bool onFleetMap = false;

		/// <summary>
		/// When set, the fleet counts as moving even on its destination, and PrepareForMovement
		/// adds a UseWormhole step to its path.
		/// </summary>
		private bool _exploreWormhole;

		/// <summary>
		/// Per-turn drawing snapshot. PrepareForAnimation creates it fresh and SquareFleetView
		/// fills in the visual fields.
		/// </summary>
		public class AnimationData
		{
			public System.Drawing.Color PrimaryColor;
			public System.Drawing.Color SecondaryColor;
			public int Frame;
			public bool Visible;
			public int SizeIndex;
			public ScanMap.Info ScanLevel;
			public TextureElement FleetSymbol;
			public TextureElement FleetSymbol_NC;
			public SPos startPos, endPos;

			/// <summary>
			/// Passes the stored start and end squares through unchanged and returns the caller's
			/// animation value as the position along that segment.
			/// </summary>
			internal void GetAnimationSector(float fleetAnimationValue, out SPos start, out SPos end, out float animPos)
			{
				start = startPos;
				end = endPos;
				animPos = fleetAnimationValue;
			}
		}

		/// <summary>
		/// Count of ships with the BaseShip capability, adjusted in AddShip and RemoveShip;
		/// HasBaseShip reads it.
		/// </summary>
		private int numBaseShips;

		// Movement / Pathing
		private MovePath _path;

		/// <summary>
		/// Index into Path.Steps of the next step to take. The Path setter resets it to 0.
		/// </summary>
		private int _nextStep;

		/// <summary>
		/// Time gathered toward the next step. Surplus after a move carries over, so several steps
		/// can happen in one update.
		/// </summary>
		private float _timeSinceLastMove;

		/// <summary>
		/// Combined movement capabilities of all ships. It is null when the fleet is empty or
		/// before the first ship is added.
		/// </summary>
		private MoveCaps _moveCaps;

		[NonSerialized]
		private AnimationData _animData;

		private int uniqueTag;	// Fleets that are created first are prefered to be drawn on top of other fleets on the same square
		/// <summary>
		/// Secondary sort key with uniqueTag for the order of FleetList (see Create).
		/// </summary>
		private int creationTurn;

		/// <summary>
		/// Private, so fleets are made through Create and always enter FleetList. The new fleet has
		/// no ships and is not on FleetMap until AddShip adds its first ship.
		/// </summary>
		private Fleet(Player p, SPos pos)
		{
			Player = p;
			uniqueTag = p.GetUniqueFleetTag();
			creationTurn = Game.CurrentTurn;
			Pos = pos;
			Destination = pos;
			LastFreeSpacePos = pos;
		}

		public Player Player
		{
			get { return player; }
			protected set { player = value; }
		}

		public SPos Pos
		{
			get { return pos; }
			set { pos = value; }
		}

		/// <summary>
		/// Square the current move started from, or the exit square after a wormhole or teleport.
		/// GetFacingIndex and PrepareForAnimation use it as the start point.
		/// </summary>
		public SPos LastFreeSpacePos
		{
			get;
			private set;
		}

		/// <summary>
		/// where fleet is going;
		/// synchronous with individual ships' destinations
		/// </summary>
		public SPos Destination
		{
			get { return destination; }
			set { destination = value; }
		}

		public Fleet NextFleet
		{
			get { return nextFleet; }
			protected set { nextFleet = value; }
		}

		public Ship FirstShip
		{
			get { return firstShip; }
			protected set { firstShip = value; }
		}

		public int NumShips
		{
			get { return numShips; }
			protected set { numShips = value; }
		}

		public bool OnFleetMap
		{
			get { return onFleetMap; }
			protected set { onFleetMap = value; }
		}

		public bool ExploreWormhole
		{
			get { return _exploreWormhole; }
			set { _exploreWormhole = value; }
		}

		public uint AiTag
		{
			get;
			set;
		}

		public bool NewOrders
		{
			get;
			set;
		}

		public bool HasBaseShip
		{
			get { return numBaseShips > 0; }
		}

		public ShuttleRun ShuttleRun
		{
			get;
			set;
		}

		public bool Autocontrolled
		{
			get;
			set;
		}

		/// <summary>
		/// Assigning any path, including null, restarts progress at step 0 with no time gathered.
		/// </summary>
		public MovePath Path
		{
			get { return _path; }
			set
			{
				_path = value;
				_nextStep = 0;
				_timeSinceLastMove = 0;
			}
		}

		public int NextStep
		{
			get { return _nextStep; }
		}

		public float TimeSinceLastMove
		{
			get { return _timeSinceLastMove; }
		}

		public MoveCaps MoveCaps
		{
			get { return _moveCaps; }
		}

		/// <summary>
		/// Saved by SetPath(mr) and reused as the base restrictions by the parameterless SetPath.
		/// </summary>
		public MovePath.MovementRestriction MoveRestrictions
		{
			get;
			set;
		}

		public AnimationData AnimData
		{
			get { return _animData; }
		}

		/// <summary>
		/// While set, PlayerCanChangeOrders returns false before any other check.
		/// </summary>
		public bool Retreating
		{
			get;
			set;
		}

		/// <summary>
		/// NextShip is read only after the caller resumes. If the current ship is removed inside a
		/// foreach, RemoveShip nulls its NextShip and the walk ends early, so loops that detach
		/// ships iterate GetShips instead.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			Ship s = FirstShip;
			while (s != null)
			{
				yield return s;
				s = s.NextShip;
			}
		}

        /// <summary>
        /// Same chain walk as a typed sequence; UpdateMovementCapabilities passes it to MoveCaps.
        /// </summary>
        public IEnumerable<Ship> EnumerateShips()
        {
            Ship s = FirstShip;
            while (s != null)
            {
                yield return s;
                s = s.NextShip;
            }
        }


        IEnumerator<Ship> IEnumerable<Ship>.GetEnumerator()
        {
            Ship s = FirstShip;
            while (s != null)
            {
                yield return s;
                s = s.NextShip;
            }
        }

		/// <summary>
		/// Snapshot of the chain in order; later changes to the fleet do not affect the returned
		/// list.
		/// </summary>
		public System.Collections.Generic.List<Ship> GetShips()
		{
			List<Ship> l = new List<Ship>();
			foreach (Ship s in this)
			{
				l.Add(s);
			}
			return l;
		}
		 

		/// <summary>
		/// Moves s into this fleet. It first detaches s from any fleet it was in, so a ship is
		/// never in two chains.
		/// </summary>
		public void AddShip(Ship s)
		{
			if (s.Fleet != null)
			{
				s.Fleet.RemoveShip(s);
			}

			// The first ship sets the fleet's Autocontrolled flag and places the fleet on
			// FleetMap. A fleet therefore appears on the map only once it holds a ship.
			if (NumShips == 0)
			{
				firstShip = s;
				s.NextShip = null;
				Autocontrolled = s.AutoControlled;

				AddToFleetMap();
			}
			else
			{
				// Walks to the tail, so adding costs time in proportion to the fleet size.
				Ship last = firstShip;
				while (last.NextShip != null)
				{
					last = last.NextShip;
				}
				last.NextShip = s;
			}
			numShips++;
			s.Fleet = this;
			// Ships follow the fleet's destination, not their own, once added.
			s.Destination = Destination;

			// numShips has already been incremented, so a recomputation sees a non-empty fleet and
			// builds MoveCaps rather than clearing it.
			UpdateMovementCapabilities(s);

			// Any partial progress toward the next step is lost when a ship joins.
			_timeSinceLastMove = 0;

			if (s.Type.Has(CapabilityType.BaseShip))
			{
				numBaseShips++;
			}
		}

		/// <summary>
		/// s must be in this fleet; otherwise the search runs off the end of the chain and throws
		/// on a null NextShip. The checkSpeed argument does not change the steps taken here.
		/// </summary>
		public void RemoveShip(Ship s, bool checkSpeed)
		{
			if (s == FirstShip)
			{
				firstShip = s.NextShip;
			}
			else
			{
				Ship prev = FirstShip;
				while (prev.NextShip != s)
				{
					prev = prev.NextShip;
				}
				prev.NextShip = s.NextShip;
			}
			// Fully detaches s, so it can be passed straight to another fleet's AddShip.
			s.NextShip = null;
			s.Fleet = null;
			NumShips--;
			// An emptied fleet leaves FleetMap at its current Pos but stays in FleetList until
			// RemoveEmptyFleets runs.
			if (NumShips == 0)
			{
				RemoveFromFleetMap();
			}

			// Passing null forces a full recomputation, since removing a slow ship can raise the
			// fleet speed. MoveCaps becomes null once the fleet is empty.
			UpdateMovementCapabilities(null);

			if (s.Type.Has(CapabilityType.BaseShip))
			{
				numBaseShips--;
			}
		}

		public void RemoveShip(Ship s)
		{
			RemoveShip(s, true);
		}

		/// <summary>
		/// A ship can join only an unshared fleet of its controlling player on the same square,
		/// with the same destination and the same auto-control setting.
		/// </summary>
		public bool CanAddToFleet(Ship s)
		{
			if (ShuttleRun != null)
			{
				// Don't add to fleets in shuttle run
				return false;
			}

			if (Player != s.ControlPlayer)
			{
				return false;
			}
			if (Pos != s.Pos)
			{
				return false;
			}
			if ( Destination != s.Destination)
			{
				return false;
			}
			if (Autocontrolled != s.AutoControlled)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Moving covers both a pending change of square and wormhole exploration in place;
		/// NotMoving is the exact opposite of Moving. Values outside the enum match nothing.
		/// </summary>
		public bool MatchesAction(FleetAction a)
		{
			switch (a)
			{
				case FleetAction.Any:
					return true;
				case FleetAction.Moving:
					return ((Pos.X != Destination.X) || (Pos.Y != Destination.Y)) || ExploreWormhole;
				case FleetAction.NotMoving:
					return (Pos.X == destination.X) && (Pos.Y == Destination.Y) && (!ExploreWormhole);
			}
			return false;
		}

		/// <summary>
		/// Builds a path only when none exists. An existing path, for example one that is partly
		/// walked, is kept as it is.
		/// </summary>
		public void PrepareForMovement()
		{
			// Called on a fleet that is about to move

			if (NumShips == 0)
			{
				return;
			}
			// Records the starting square before any step, so facing and animation measure the
			// move from here.
			LastFreeSpacePos = Pos;
			if (Path == null)
			{
				if (Pos != Destination)
				{
					// Autopath to destination
					SetPath();
				}
				else if (ExploreWormhole)
				{
					// Move into and then away from wormhole
					SetPath();
					// A path from the square to itself is built first, and the wormhole jump is
					// then added as its final step.
					Path.Steps.Add(MovePath.Move.UseWormhole);					
				}
			}
		}

		// Do movement of fleet between squares, returns true if fleet actually moved
		public bool UpdateMovement(float time)
		{
			// Gathers time and moves once the current step's time is reached, then calls itself
			// with zero time so any surplus can pay for further steps. The result is true if at
			// least the first step was taken.
			if (Path == null)
			{
				return false;
			}

			// NewOrders is cleared before the flare check, so a flare blocks only the first update
			// after new orders, and a later update moves without checking again.
			bool noOrders = NewOrders;
			NewOrders = false;
			if (noOrders)
			{
				// Check against flare
				Star currentStar = Game.sMap.GetStarAt(Pos);
				if (currentStar != null)
				{
					if (currentStar.FlareActive)
					{
						// Warns the owner that a flare at the current star stopped departure; the
						// fleet stays put with its path intact.
						PMLocationEvent m = new PMLocationEvent(StringDB.LOC[1808], StringDB.LOC[1809], Pos);
						Player.AddPlayerMessage(m);
						return false;
					}
				}
			}

			_timeSinceLastMove += time;
			// Next square
			SPos nextPos = NextPosOnPath();

			// For example, with timeNeeded 1.0 and two updates of 0.6: the first update reaches
			// 0.6 and returns false; the second reaches 1.2, moves, and leaves 0.2 toward the next
			// step.
			float timeNeeded = MovePath.TimeNeeded(nextPos, Path.Steps[NextStep], MoveCaps);
			if (TimeSinceLastMove < timeNeeded)
			{
				// Not yet time to move
				return false;
			}

			MoveFleetTo(nextPos);
			_timeSinceLastMove -= timeNeeded;

			// After a wormhole or teleport the exit square becomes the new start point, so facing
			// is measured from there rather than across the jump.
			if (Path.Steps[_nextStep] == MovePath.Move.UseWormhole
				|| Path.Steps[_nextStep] == MovePath.Move.UseTeleport
				|| Path.Steps[_nextStep] == MovePath.Move.UseTeleport2)
			{
				LastFreeSpacePos = Pos;
			}

			// Check unstable wormholes
			bool destroyed = false;
			if (Path.Steps[_nextStep] == MovePath.Move.UseWormhole)
			{
				Wormhole wh = Game.sMap.GetWormholeAt(Pos);
				// An unstable wormhole at the arrival square destroys the whole fleet on a 0.25
				// roll from the shared game random generator.
				if (wh != null && wh.Unstable && Armada.GameRandom.NextDouble() < 0.25)
				{
					destroyed = true;
				}
			}

			// The step counter advances before the end-of-path test, so reaching Steps.Count means
			// the last step was taken.
			_nextStep++;			

			if (destroyed)
			{
				Player.AddPlayerMessage(new PMFleetDestroyedInWormhole(this, Pos));
				// The path is cleared after the ships are destroyed, so the recursive call below
				// returns at once.
				DestroyAllShips();
				Path = null;
			}
			else if (NextStep >= Path.Steps.Count)
			{
				// Destination reached
				System.Collections.Generic.List<Ship> ships = GetShips();
				if (!Autocontrolled)
				{
					bool hasArk = ships.Exists(x => x.Type.Capabilities.HasCapability(CapabilityType.FoundColony));
					// Ark ships that arrive where no colony exists get their own message instead
					// of the usual arrival notice. Fleets on a shuttle run get no arrival message.
					bool arkShipFailed = hasArk && Colony.GetColonyAt(Pos) == null;
					if (arkShipFailed)
					{
						// This fleet has ark ships that failed to found a colony
						Player.AddPlayerMessage(new PMArkshipArrived(ships, Pos));
					}
					else if (ShuttleRun == null)
					{
						Player.AddPlayerMessage(new PMFleetArrived(ships, Pos));
					}
				}
				Path = null;
			}
			// With zero added time this takes more steps only if the carried-over surplus covers
			// them. Its result is ignored, since this call has already moved.
			UpdateMovement(0);
			return true;
		}

		/// <summary>
		/// Teleport steps jump to the path's stored locations; every other step is resolved from
		/// the current square and step index by MovePath.
		/// </summary>
		private SPos NextPosOnPath()
		{
			if (Path.Steps[NextStep] == MovePath.Move.UseTeleport)
			{
				return Path.TeleportLocation;
			}
			else if (Path.Steps[NextStep] == MovePath.Move.UseTeleport2)
			{
				return Path.TeleportLocation2;
			}
			else
			{
				return Path.GetNextSquare(pos, NextStep);
			}
		}

		/// <summary>
		/// Takes the next step at once, ignoring gathered time, flares, unstable wormholes and
		/// arrival messages.
		/// </summary>
		public void MoveOneSquare()
		{
			if (Path == null)
			{
				return;
			}

			// Next square
			SPos nextPos = NextPosOnPath();

			// Ok to move
			MoveFleetTo(nextPos);
			if (Path.Steps[_nextStep] == MovePath.Move.UseWormhole
				|| Path.Steps[_nextStep] == MovePath.Move.UseTeleport
				|| Path.Steps[_nextStep] == MovePath.Move.UseTeleport2)
			{
				LastFreeSpacePos = Pos;
			}
			_nextStep++;

			if (NextStep >= Path.Steps.Count)
			{
				// Destination reached
				Path = null;
			}
		}

		/// <summary>
		/// Unlinks from the old square while Pos still names it, then relinks at the new square, so
		/// the square chains stay consistent. Every ship's Pos is updated to match.
		/// </summary>
		public void MoveFleetTo(SPos newPos)
		{
			bool wasOnFleetMap = OnFleetMap;
			if (wasOnFleetMap)
			{
				RemoveFromFleetMap();
			}
			Pos = newPos;
			for (Ship s = FirstShip; s != null; s = s.NextShip)
			{
				s.Pos = newPos;
			}
			if (wasOnFleetMap)
			{
				AddToFleetMap();
			}
		}

		/// <summary>
		/// If the fleet currently stands where its own movement mask forbids, IgnoreMoveMask is
		/// added for this path only so the fleet can still leave; the stored MoveRestrictions are
		/// not changed.
		/// </summary>
		public void SetPath()
		{
			MovePath.MovementRestriction mr = MoveRestrictions;
			if (!player.MovementMask.Allowed(Pos))
			{
				mr |= MovePath.MovementRestriction.IgnoreMoveMask;
			}

			Path = PathManager.GetPath(Pos, Destination, Player, MoveCaps, mr);
		}

        /// <summary>
        /// Stores mr for later SetPath calls and builds the path without the movement-mask
        /// exception above.
        /// </summary>
        public void SetPath(MovePath.MovementRestriction mr)
        {
            MoveRestrictions = mr;
            Path = PathManager.GetPath(Pos, Destination, Player, MoveCaps, mr);
        }

		/// <summary>
		/// Two fleets merge only when owner, square, destination, exploration flag and auto-control
		/// match and neither is on a shuttle run.
		/// </summary>
		public bool CanCombineWith(Fleet f)
		{
			if (Player != f.Player)
			{
				return false;
			}
			if (Destination != f.Destination)
			{
				return false;
			}
			if (Pos != f.Pos)
			{
				return false;
			}
			if (ExploreWormhole != f.ExploreWormhole)
			{
				return false;
			}
			if (ShuttleRun != null || f.ShuttleRun != null)
			{
				return false;
			}

			if (Autocontrolled != f.Autocontrolled)
			{
				return false;
			}

			// Moving fleets need identical step lists and the same whole number of remaining
			// turns. Otherwise a fleet waiting for orders accepts anything, and all other cases
			// need equal MoveCaps.
			if (Path != null && f.Path != null)
			{
				// Both fleets currently moving
                if (f.Path.Steps.Count != Path.Steps.Count)
                {
                    return false;
                }
                for (int i = 0; i < Path.Steps.Count; i++)
				{
					if (Path.Steps[i] != f.Path.Steps[i])
					{
						return false;
					}
				}
				float time = Path.GetTime();
				// Uses the whole path time minus progress. For example, a path time of 3.0 with
				// 0.4 gathered gives ceil(2.6) = 3, which matches a fleet with 3.0 and 0.1, giving
				// ceil(2.9) = 3.
				int turnsLeft = (int)Math.Ceiling(time - TimeSinceLastMove);
				float time2 = f.Path.GetTime();
				int turnsLeft2 = (int)Math.Ceiling(time2 - f.TimeSinceLastMove);
				if (turnsLeft != turnsLeft2)
				{
					return false;
				}
			}
			else
			{
				// Either or all are not currently moving
				if (IsWaitingForOrders())
				{
					// Acceptable to combine with any fleet with the same movement route
					return true;
				}
				// Every ship in the same fleet must match movement caps when travel commences
				if (!MoveCaps.Equals(f.MoveCaps))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Always takes f's current head, because each removal moves the next ship up. The loop
		/// ends when f is empty, at which point f is off the map and awaits RemoveEmptyFleets.
		/// </summary>
		public void CombineWith(Fleet f)
		{
			// Combines f into this
			for (Ship s = f.FirstShip; s != null; s = f.FirstShip)
			{
				f.RemoveShip(s, false);
				AddShip(s);
			}
		}

		/// <summary>
		/// Idle means on its destination, not exploring a wormhole and not on a shuttle run.
		/// </summary>
		public bool IsWaitingForOrders()
		{
			return Destination == Pos && ExploreWormhole == false && ShuttleRun == null;
		}

		/// <summary>
		/// Returns the best scan level at which player p sees this fleet and counts ships seen
		/// fully or by rough size. The owner and ShowAll see every ship at BaseLevel.
		/// </summary>
		public ScanMap.Info CountVisibleShips(Player p, ScanMap.Info scanLevel, int hypersense, out int fullyVisible, out int partiallyVisible)
		{
			fullyVisible = partiallyVisible = 0;
			if (player == p || scanLevel == ScanMap.Info.ShowAll)
			{
				fullyVisible = NumShips;
				return ScanMap.Info.BaseLevel;
			}
			// With no scan coverage and hypersense of -1 nothing is seen, and both counts stay 0.
			if (scanLevel == ScanMap.Info.Unobserved && hypersense == -1)
			{
				return ScanMap.Info.Unobserved;
			}
			// Stealth comes from the owning player's capability level, not the observer's.
			int stealth = player.Capabilities.CapabilityLevel(CapabilityType.Stealth);
			ScanMap.Info best = ScanMap.Info.Unobserved;
			// best only rises: each case raises it by comparing on the declared order of
			// ScanMap.Info values.
			foreach (Ship s in this)
			{
				ScanMap.Info visibility = s.VisibilityLevel(p, scanLevel, hypersense, stealth);
				switch (visibility)
				{
					case ScanMap.Info.Unobserved:
						break;
					case ScanMap.Info.PresenceOnly:
						if (best == ScanMap.Info.Unobserved)
						{
							best = ScanMap.Info.PresenceOnly;
						}
						break;
					case ScanMap.Info.PlayerOnly:
						if (best < ScanMap.Info.PlayerOnly)
						{
							best = ScanMap.Info.PlayerOnly;
						}
						break;
					case ScanMap.Info.RoughSize:
						partiallyVisible++;
						if (best < ScanMap.Info.RoughSize)
						{
							best = ScanMap.Info.RoughSize;
						}
						break;
					// Any level not listed, meaning detail beyond rough size, counts as fully
					// visible and sets BaseLevel.
					default:
						fullyVisible++;
						best = ScanMap.Info.BaseLevel;
						break;
				}
			}
			return best;
		}

		/// <summary>
		/// Returns one of eight directions as 0 to 7. The index runs counter-clockwise from 0,
		/// pointing to increasing X. It is 0 when the fleet has not left LastFreeSpacePos.
		/// </summary>
		public int GetFacingIndex(bool defaultIfNotMoving)
		{
			if (Pos == LastFreeSpacePos)
			{
				return 0;
			}
			if (defaultIfNotMoving && IsWaitingForOrders())
			{
				return 0;
			}
			// dy is negated in Atan2 so that moving to a smaller Y turns counter-clockwise.
			float dy = Pos.Y - LastFreeSpacePos.Y;
			// Odd rows are offset by half a square
			float x = Pos.X;
			if (Utils.IsOdd(Pos.Y))
			{
				x += 0.5f;
			}
			float lastX = LastFreeSpacePos.X;
			if (Utils.IsOdd(LastFreeSpacePos.Y))
			{
				lastX += 0.5f;
			}
			float dx = x - lastX;
			// For example, going from (2,2) to (2,1): row 1 is odd, so x is 2.5 and dx is 0.5,
			// giving Atan2(1, 0.5) ≈ 1.107. Adding π/8 gives about 1.50, which divided by π/4 is
			// 1.91, so facing 1.
			double angle = Math.Atan2(-dy, dx);
			// The π/8 shift centres each 45° sector on its direction, so a move straight along X
			// lands in the middle of sector 0.
			angle += Math.PI / 8;
			if (angle < 0)
			{
				angle += Math.PI * 2;
			}
			if (angle > Math.PI * 2)
			{
				angle -= Math.PI * 2;
			}
			int facing = (int)(angle / (Math.PI / 4));
			return facing;
		}

		/// <summary>
		/// Replaces any earlier AnimationData. Fleets off the map get an invisible one, and the
		/// rest animate from LastFreeSpacePos to Pos.
		/// </summary>
		public void PrepareForAnimation()
		{
			AnimationData a = new AnimationData();
			_animData = a;			
			if (!OnFleetMap)
			{
				a.Visible = false;
				return;
			}
			SquareFleetView.SetAnimDataForFleet(this, a);
			a.endPos = Pos;
			a.startPos = LastFreeSpacePos;
		}


		/// <summary>
		/// Uses a copy of the ship chain and the same text as GetFleetDescription.
		/// </summary>
		public override string ToString()
		{
			return GetFleetDescription(new List<Ship>(this));
		}

		/// <summary>
		/// A fleet with a base ship may scrap anywhere; otherwise only at a colony its own player
		/// controls.
		/// </summary>
		public bool CanScrapShips(SPos pos)
		{
			// Must be home yard or allied colony
			if (HasBaseShip)
			{
				return true;
			}
			Colony c = Colony.GetColonyAt(pos);
			if (c == null || c.ControllingPlayer != Player)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the fleet to idle on its current square and drops any wormhole or shuttle
		/// orders.
		/// </summary>
		public void CancelMovement()
		{
			Path = null;
			Destination = Pos;
			ExploreWormhole = false;
			ShuttleRun = null;
		}

		/// <summary>
		/// Checks are in priority order: retreating forbids, idle or freshly ordered permits, a
		/// waiting shuttle permits, and otherwise p's OrderInTransit capability decides.
		/// </summary>
		public bool PlayerCanChangeOrders(Player p)
		{
			if (Retreating)
			{
				return false; // fleets that are retreating return false, since orders cannot be changed this turn
			}
			if (IsWaitingForOrders()|| NewOrders)
			{
				return true;
			}
			if (ShuttleRun != null && ShuttleRun.Waiting)
			{
				return true;
			}
			// Check for order prohobit tech
			if (p.Capabilities.HasCapability(CapabilityType.OrderInTransit))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// True if any ship's FoundColony level is at least level.
		/// </summary>
		public bool HasArkShip(int level)
		{
			for (Ship s = firstShip; s != null; s = s.NextShip)
			{
				if (s.Type.Level(CapabilityType.FoundColony) >= level)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Colony-founding ships are not counted as transports even though they have capacity.
		/// </summary>
		public bool HasEmptyTransports()
		{
			foreach (Ship st in this)
			{
				if (st.Type.TransportCapacity > 0
					&& !st.Type.Has(CapabilityType.FoundColony)
					&& st.Cargo == null)
				{
					return true;
				}
			}
			return false;
		}

		public bool HasUnloadedPopulation()
		{
			foreach (Ship st in this)
			{
				if (st.Cargo != null && st.Cargo.CargoType == CargoItem.ItemType.Population)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True as soon as any one ship allows auto control.
		/// </summary>
		public bool HasShipsThatCanBeAutocontrolled()
		{
			// Some ship types can never be switched to auto control, mostly combat ships
			for (Ship s = firstShip; s != null; s = s.NextShip)
			{
				if (s.CanBeAutoControlled())
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Any Survey capability level of 0 or above counts.
		/// </summary>
		public bool HasSurveyShip()
		{
			for (Ship s = firstShip; s != null; s = s.NextShip)
			{
				if (s.CapabilityLevel(CapabilityType.Survey) >= 0)
				{
					return true;
				}
			}
			return false;
		}

		public bool HasScanShip(int minLevel)
		{
			for (Ship s = firstShip; s != null; s = s.NextShip)
			{
				if (s.CapabilityLevel(CapabilityType.Scan) >= minLevel)
				{
					return true;
				}
			}
			return false;
		}

		public bool Contains(ShipType st)
		{
			for (Ship s = firstShip; s != null; s = s.NextShip)
			{
				if (s.Type == st)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Wormhole exploration always reports 1 turn. Otherwise the remaining step times are
		/// summed from NextStep, progress is subtracted and the total is rounded up.
		/// </summary>
		public int GetTurnsToDestination()
		{
			if (ExploreWormhole)
			{
				return 1;
			}
			if (Destination == Pos)
			{
				return 0;
			}
			if (Path == null)
			{
				// May build and store a path as a side effect, which restarts movement progress.
				SetPath();
			}
			float timeNeeded = 0;
			SPos pos = Pos;
			for (int i = NextStep; i < Path.Steps.Count; i++)
			{
				if (Path.Steps[i] == MovePath.Move.UseTeleport)
				{
					pos = Path.TeleportLocation;
				}
				else if (Path.Steps[i] == MovePath.Move.UseTeleport2)
				{
					pos = Path.TeleportLocation2;
				}
				else
				{
					pos = Path.GetNextSquare(pos, i);
				}
				timeNeeded += MovePath.TimeNeeded(pos, Path.Steps[i], MoveCaps);
			}

			// For example, remaining steps of 1.0, 1.0 and 0.5 with 0.3 gathered give ceil(2.2) =
			// 3 turns.
			timeNeeded -= TimeSinceLastMove;
			int turns = (int)Math.Ceiling(timeNeeded);
			return turns;
		}

		/// <summary>
		/// Chooses the status text by priority: exploring, then idle, then travelling, then shuttle
		/// run. In tooltips the location is left empty in the exploring, idle and shuttle-waiting
		/// branches.
		/// </summary>
		public string GetActionDescription(bool forTootTip, out string location)
		{
			location = "";
			string action;
			if (ExploreWormhole)
			{
				action = StringDB.LOC[820]; // "Exploring Wormhole"
				if (!forTootTip)
				{
					location = StringDB.LOC[821] + Player.NameForLocation(Pos);
				}
			}
			else if (IsWaitingForOrders())
			{
				if (!Autocontrolled)
				{
					action = StringDB.LOC[822]; // "Awaiting Orders"
				}
				else
				{
					action = StringDB.LOC[823]; // "Awaiting Colony Orders"
				}
				if (!forTootTip)
				{
					location = StringDB.LOC[821] + Player.NameForLocation(Pos);
				}
			}
			else if (ShuttleRun == null)
			{
				if (Retreating)
				{
					action = StringDB.LOC[824]; // "Retreating"
				}
				else if (Autocontrolled)
				{
					action = StringDB.LOC[825]; // "Travelling (Colony Control)"
				}
				else
				{
					action = StringDB.LOC[826]; // "Travelling"
				}
				location = string.Format(StringDB.LOC[827], Player.NameForLocation(Destination));
			}
			else
			{
				// Shuttle runs
				ShuttleRun sr = ShuttleRun;
				string runCount = sr.GetRunsCountDesc();
				if (sr.Waiting)
				{
					action = StringDB.LOC[828] + runCount; // "Waiting to Return, Run ";
					if (!forTootTip)
					{
						location = StringDB.LOC[829] + Player.NameForLocation(Destination); // "Loaded at: "
					}
				}
				else
				{
					action = StringDB.LOC[830] + runCount; //"Travelling, Run ";
					location = string.Format(StringDB.LOC[827], Player.NameForLocation(Destination));
				}
			}
			return action;
		}

		/// <summary>
		/// Format list of ships for "FleetView"
		/// </summary>
		/// <returns></returns>
		public string GetBreakdownString(bool showCargo)
		{
			List<Ship> shipList = GetShips();
			return GetBreakdownString(showCargo, shipList);
		}

		/// <summary>
		/// Groups ships with the cargo-aware or cargo-blind grouper and sorts the groups so the
		/// largest comes first. Each group becomes one line with the count, the type or plural
		/// name, and the cargo text when showCargo is set.
		/// </summary>
		public static string GetBreakdownString(bool showCargo, List<Ship> shipList)
		{
			System.Collections.Generic.List<List<Ship>> lst;

			if (showCargo)
			{
				lst = Utils.Group<Ship>(shipList, new Matches<Ship>(Ship.DefaultGrouper));
			}
			else
			{
				lst = Utils.Group<Ship>(shipList, new Matches<Ship>(Ship.GroupIgnoreCargo));
			}

			// Negating the comparison sorts the counts in descending order.
			lst.Sort((x, y) => -Comparer<int>.Default.Compare(x.Count, y.Count));

			string s = "";
			foreach (System.Collections.Generic.List<Ship> listy in lst)
			{
				if (listy.Count == 1)
				{
					s += "1 " + listy[0].Type.Name;
				}
				else
				{
					s += (listy.Count) + " " + listy[0].PluralName;
				}
				if (listy[0].Cargo != null)
				{
					if (showCargo) // Dont add (s) in here. It's not a property of a ship but is added by the calling function
					{
						s += " " + listy[0].Cargo.ToString();
					}
				}
				s += "\n";
			}
			return s;
		}

		/// <summary>
		/// Inserts into the square's chain in ascending uniqueTag order. For example, with tags 3
		/// and 7 present, tag 5 goes between them, and tag 1 becomes the new head.
		/// </summary>
		protected void AddToFleetMap()
		{
			Fleet f = FleetMap[Pos.X, Pos.Y];
			if (f == null)
			{
				FleetMap[Pos.X, Pos.Y] = this;
				// This fleet is added first at this location
			}
			else if (uniqueTag < f.uniqueTag)
			{
				// This fleet goes to the front of the list
				FleetMap[Pos.X, Pos.Y] = this;
				NextFleet = f;
			}
			else
			{
				// Stops at the last fleet with a smaller tag, so a new fleet is linked after any
				// fleets with equal tags.
				while (f.nextFleet != null && f.nextFleet.uniqueTag < uniqueTag)
				{
					f = f.nextFleet;
				}
				nextFleet = f.nextFleet;
				f.nextFleet = this;
			}
			OnFleetMap = true;
		}

		/// <summary>
		/// Must run while Pos still names the square the fleet was added at, and the fleet must be
		/// in that chain; otherwise the search hits null.
		/// </summary>
		protected void RemoveFromFleetMap()
		{
			Fleet f = FleetMap[Pos.X, Pos.Y];
			if (f == this)
			{
				// This fleet is first in the linked list
				FleetMap[Pos.X, Pos.Y] = NextFleet;
			}
			else
			{
				while (f.NextFleet != this)
				{
					f = f.NextFleet;
				}
				f.NextFleet = NextFleet;
			}
			NextFleet = null;
			OnFleetMap = false;
		}

		/// <summary>
		/// When a ship is added, a recomputation happens only if it is slower or has weaker dust
		/// navigation than the current caps. Removals (null) and missing caps always trigger a full
		/// rebuild from all ships.
		/// </summary>
		protected void UpdateMovementCapabilities(Ship s)
		{
			// Updates movement cap after adding/removing ship to a fleet

			bool updateNecessary = false;

			if ( s == null || MoveCaps == null)
			{
				updateNecessary = true;
			}			
			else
			{
				// Adding a ship can only reduce capabilities
				if (s.Type.Speed < MoveCaps.Speed)
				{
					updateNecessary = true;
				}
				if (s.Type.Capabilities.CapabilityLevel(CapabilityType.DustNavigation) < MoveCaps.DustNavigationLevel)
				{
					updateNecessary = true;
				}
			}

			if (updateNecessary)
			{
				// Need to recalculate fleet speed/movement caps etc
				if (NumShips != 0)
				{
					// MoveCaps is built from every ship and the owner, so it reflects the fleet as
					// it now is.
					_moveCaps = new MoveCaps(EnumerateShips(), Player);					
				}
				else
				{
					_moveCaps = null;
				}
			}

		}

		/// <summary>
		/// Unloads only at a colony the owner controls. A shuttle run unloads everything; otherwise
		/// the game preferences choose which cargo kinds to unload.
		/// </summary>
		private void AttempToUnload()
		{
			Colony c = Colony.GetColonyAt(Pos);
			if (c == null || c.ControllingPlayer != Player)
			{
				return;
			}

			// Check game preferences to see what kind of things to unload
			bool unloadPop, unloadGround, unloadDefence;
			if (ShuttleRun != null)
			{
				unloadPop = unloadGround = unloadDefence = true; // Always unload on shuttle run
			}
			else
			{				
				unloadPop = Game.Prefs.AutoUnloadPop;
				unloadGround = Game.Prefs.AutoUnloadGround;
				unloadDefence = Game.Prefs.AutoUnloadDefenses;				
			}

			if (!unloadPop && !unloadGround && !unloadDefence)
			{
				return;
			}			

            foreach (Ship s in this)
			{
				if (s.Cargo != null)
				{
					// Each nested test passes cargo that is not of its kind, so a cargo of some
					// other type passes all three and depends only on CanUnload.
					if (s.Cargo.CargoType != CargoItem.ItemType.Defence || unloadDefence)
					{
						if (s.Cargo.CargoType != CargoItem.ItemType.GroundUnit || unloadGround)
						{
							if (s.Cargo.CargoType != CargoItem.ItemType.Population || unloadPop)
							{
								if (c.CanUnload(s))
								{
									c.UnoadShip(s);
								}
							}
						}
					}
				}
			}
        }

		/// <summary>
		/// Iterates a copied list, so any change Destroy makes to the ship chain does not disturb
		/// the loop.
		/// </summary>
		private void DestroyAllShips()
		{
            List<Ship> ships = this.GetShips();
            foreach (Ship s in ships)
			{
				s.Destroy();
			}
		}

    #region Static

        // Fleet and FleetList are all static
        // There is only one fleet map in the game, used for all players, and fleet battles etc

        private static Fleet[,] fleetMap;

        /// <summary>
        /// Every fleet ever created, in creation-turn then uniqueTag order, including emptied
        /// fleets until RemoveEmptyFleets.
        /// </summary>
        private static LinkedList<Fleet> _fleetList;

        public static Fleet[,] FleetMap
        {
            get
            {
                return Fleet.fleetMap;
            }
        }

        public static LinkedList<Fleet> FleetList
        {
            get
            {
                return Fleet._fleetList;
            }
        }

		/// <summary>
		/// Must run before any fleet is created; the grid matches the star map's size and starts
		/// empty.
		/// </summary>
		public static void InitFleets(StarMap sMap)
		{
			fleetMap = new Fleet[sMap.Width, sMap.Height];
			_fleetList = new LinkedList<Fleet>();			
		}

        /// <summary>
        /// Puts s into the first compatible fleet on its square in chain order, or into a new fleet
        /// with s's destination.
        /// </summary>
        public static Fleet AssignToFleet(Ship s)
        {
            Fleet f = FleetMap[s.Pos.X, s.Pos.Y];
            while (f != null)
            {
                // Scan for a matching fleet which is ready to accept (ie same speed, same shield recharge)
                if (f.CanAddToFleet(s))
                {
                    break;
                }
                f = f.NextFleet;
            }

            if (f != null)
            {
                f.AddShip(s);
            }
            else
            {
                f = Create(s);
                f.AddShip(s);
            }
            return f;
        }

        public static Fleet Create(Ship s)
        {
            Fleet f = Create(s.ControlPlayer, s.Pos);
            f.Destination = s.Destination;
            return f;
        }

        /// <summary>
        /// Walks back from the tail past fleets whose turn and tag are both at least the new one's,
        /// then inserts. Because the constructor sets creationTurn to the current turn, a new fleet
        /// normally goes at or near the end.
        /// </summary>
        public static Fleet Create(Player p, SPos loc)
        {
            Fleet f = new Fleet(p, loc);

			LinkedListNode<Fleet> n = FleetList.Last;
			while (n != null && n.Value.creationTurn >= f.creationTurn && n.Value.uniqueTag >= f.uniqueTag)
			{
				// Want FleetList to be ordered by creationTurn then uniqueTag				
				n = n.Previous;
			}

			if (n == null)
			{
				FleetList.AddFirst(f);
			}
			else
			{
				FleetList.AddAfter(n, f);
			}
			return f;
        }

        public static Fleet GetFirstFleetAt(int x, int y)
        {
            return FleetMap[x, y];
        }		

        /// <summary>
        /// Sums the ship counts of fleets in the square that match relation and action, where a
        /// null player matches every fleet. Returns -1 when none match; otherwise returns the size
        /// icon index for the total.
        /// </summary>
        public static int GetFleetSymbolIndex(SPos s, Player p, FleetAction action, int numFleetSizes, FleetRelation relations)
        {
            int numShips = 0;
            Fleet f = FleetMap[s.X, s.Y];
            while (f != null)
            {
                // Count the fleets at this location that match the relation and action
                bool countThis = false;
                if (p == null)
                {
                    countThis = true;
                }
                else
                {
                    switch (relations)
                    {
                        case FleetRelation.Own:
                            countThis = (f.Player == p);
                            break;
                        case FleetRelation.NotOwn:
                            countThis = (f.Player != p);
                            break;
                        case FleetRelation.Enemy:
                            // Enemy and Neutral here always exclude p's own fleets, and Neutral
                            // requires peace rather than just no war.
                            countThis = (f.Player != p && Game.Diplomacy.AtWar(p, f.Player));
                            break;
                        case FleetRelation.Neutral:
                            countThis = (f.Player != p && Game.Diplomacy.AtPeace(p, f.Player));
                            break;
                    }
                }
                if (countThis && f.MatchesAction(action))
                {
                    numShips += f.numShips;
                }

                f = f.nextFleet;
            }

            if (numShips == 0)
            {
                return -1;
            }

            int symbolIndex = FleetSizeIconForShip(numShips, numFleetSizes);
            return symbolIndex;
        }

		/// <summary>
		/// Index 0 is the largest size, and the smallest fleets get numCategories - 1. For example,
		/// with 4 categories, 20 ships are at least Medium (14) but below Large (36), giving 1,
		/// while 3 ships give 3.
		/// </summary>
		public static int FleetSizeIconForShip(int numShips, int numCategories)
		{
			if (numCategories <= 1)
			{
				// Need two sizes to use same size indicator for more than one ship
				return 0;
			}

			int iconIndex = numCategories - 1;
			switch (numCategories)
			{
				case 2:
					if (numShips >= (int)FleetSizes.Large)
					{
						iconIndex = 0;
					}
					break;
				case 3:
					if (numShips >= (int)FleetSizes.Large)
					{
						iconIndex = 0;
					}
					else if (numShips >= (int)FleetSizes.Medium)
					{
						iconIndex = 1;
					}
					break;
				case 4:
					if (numShips >= (int)FleetSizes.Large)
					{
						iconIndex = 0;
					}
					else if (numShips >= (int)FleetSizes.Medium)
					{
						iconIndex = 1;
					}
					else if (numShips >= (int)FleetSizes.Small)
					{
						iconIndex = 2;
					}
					break;
				// Five or more categories use only the five thresholds. Counts below Small fall
				// through to numCategories - 1, so with 6 categories 3 ships give 5.
				default:
					if (numShips >= (int)FleetSizes.Huge)
					{
						iconIndex = 0;
					}
					else if (numShips >= (int)FleetSizes.Large)
					{
						iconIndex = 1;
					}
					else if (numShips >= (int)FleetSizes.Medium)
					{
						iconIndex = 2;
					}
					else if (numShips >= (int)FleetSizes.Small)
					{
						iconIndex = 3;
					}
					break;
			}
			return iconIndex;
		}

        /// <summary>
        /// First fleet of p in the square's tag order, or null.
        /// </summary>
        public static Fleet FirstFleetAt(Player p, SPos s)
        {
            Fleet f = FleetMap[s.X, s.Y];
            while (f != null)
            {
                if (f.Player == p)
                {
                    return f;
                }
                f = f.NextFleet;
            }
            return null;
        }

        public static Fleet GetFleetAt(SPos s)
        {
            return FleetMap[s.X, s.Y];
        }

        /// <summary>
        /// True when p controls a colony here and at least one of p's transports in the square
        /// carries no cargo.
        /// </summary>
        public static bool CanLoadShips(Player p, SPos pos)
        {
            Colony c = Colony.GetColonyAt(pos);
            if (c == null)
            {
                return false;
            }

            if (c.ControllingPlayer != p)
            {
                return false;
            }

            int transports = 0;
            int transportsToLoad = 0;
            for (Fleet f = FleetMap[pos.X, pos.Y]; f != null; f = f.NextFleet)
            {
                if (f.Player == p)
                {
                    // Other fleets at location are only including to allow selection of other ships (this is a hack)
                    for (Ship s = f.firstShip; s != null; s = s.NextShip)
                    {
                        if (s.Type.TransportCapacity > 0)
                        {
                            transports++;
                            if (s.Cargo == null)
                            {
                                transportsToLoad++;
                            }
                        }
                    }
                }
            }            
            return (transportsToLoad > 0);
        }

        /// <summary>
        /// True when p controls a colony here and at least one of p's transports in the square
        /// carries cargo.
        /// </summary>
        public static bool CanUnloadShips(Player p, SPos pos)
        {
            Colony c = Colony.GetColonyAt(pos);
            if (c == null)
            {
                return false;
            }

            if (c.ControllingPlayer != p)
            {
                return false;
            }

            int transports = 0;
            int transportsLoaded = 0;
            for (Fleet f = FleetMap[pos.X, pos.Y]; f != null; f = f.NextFleet)
            {
                if (f.Player == p)
                {
                    // Other fleets at location are only including to allow selection of other ships (this is a hack)
                    for (Ship s = f.firstShip; s != null; s = s.NextShip)
                    {
                        if (s.Type.TransportCapacity > 0)
                        {
                            transports++;
                            if (s.Cargo != null)
                            {
                                transportsLoaded++;
                            }
                        }
                    }
                }
            }
            return (transportsLoaded > 0);
        }

        /// <summary>
        /// Each fleet absorbs every later fleet in the square that it can combine with. The
        /// absorbed fleets empty and leave the chain but stay in FleetList until RemoveEmptyFleets.
        /// </summary>
        public static void CombineFleets(SPos s)
        {
            for (Fleet f = GetFleetAt(s); f != null; f = f.nextFleet)
            {
                Fleet f2 = f.NextFleet;
                while (f2 != null)
                {
                    // Combine any other fleets at the location, with identical destinations etc
                    if (f.CanCombineWith(f2))
                    {
                        f.CombineWith(f2);
                        // After a merge f2 has left the chain, so the scan continues from f's new
                        // successor.
                        f2 = f.NextFleet;
                    }
                    else
                    {
                        f2 = f2.NextFleet;
                    }
                }
            }
        }

        /// <summary>
        /// Empty fleets are pruned first so the loop below does not touch them. Fleets emptied by
        /// the merges at the end stay in FleetList until the next prune.
        /// </summary>
        public static void UpdateFleetsAfterMovemet()
        {
            // Combine fleets after moving
		    RemoveEmptyFleets();
            foreach (Fleet f in FleetList)
            {
                // Exploring wormholes is now done
                if (f.ExploreWormhole)
                {
                    // Exploration lasts one movement phase. The wormhole at the fleet's square is
                    // marked explored, and the fleet becomes idle there.
                    f.ExploreWormhole = false;
                    Wormhole wh = Game.sMap.GetWormholeAt(f.pos.X, f.pos.Y);
                    // Set explored also sets the name for unnamed wormholes
                    f.player.SetWormholeExplored(wh);

                    f.Destination = f.Pos;
                }
                // Full rebuild of MoveCaps for every fleet, so caps that changed during the turn
                // are picked up before merging.
                f.UpdateMovementCapabilities(null);
            }
            int w = fleetMap.GetLength(0);
			int h = fleetMap.GetLength(1);

			// Scans every square and merges fleets wherever at least one fleet stands.
			for (int x = 0; x < w; x++)
			{
				for (int y = 0; y < h; y++)
				{
					if (fleetMap[x, y] != null)
					{
                        SPos p = new SPos(x, y);
						CombineFleets(p);
					}
				}
			}
        }

        /// <summary>
        /// Fleets standing on their destination unload at friendly colonies if they are on a
        /// shuttle run, or if they belong to a human player and the tutorial allows it. Shuttle
        /// runs that can no longer continue are cancelled.
        /// </summary>
        public static void UpdateForRoundStart()
        {
            // Update fleets for new round - check shuttle runs etc
            List<Fleet> toCombine = new List<Fleet>();
            foreach (Fleet f in FleetList)
            {
                if (f.OnFleetMap)
                {
                    if (f.Destination == f.Pos)
                    {
                        if (f.ShuttleRun != null)
                        {
                            f.AttempToUnload();
                        }
                        else if (Tutorial.AllowAutoUnload() && f.Player.Human)
                        {
                            f.AttempToUnload();
                        }
                    }
                    if (f.ShuttleRun != null)
                    {
                        // Shuttle veryifies that it can make next run - may result in the shuttle being cancelled
                        bool valid = f.ShuttleRun.StartTurn();
                        if (!valid)
                        {
                            f.ShuttleRun = null;
                            toCombine.Add(f);
                        }
                    }
                }
            }
            // Merging of cancelled shuttles is done after the loop over FleetList. Fleets that
            // emptied or left the map in the meantime are skipped.
            foreach (Fleet f in toCombine)
            {
                if (f.OnFleetMap && f.NumShips > 0)
                {
                    CombineFleets(f.Pos);
                }
            }
        }

        /// <summary>
        /// The next node is taken before removal so the walk continues past the removed entry.
        /// </summary>
        public static void RemoveEmptyFleets()
        {
            LinkedListNode<Fleet> f = FleetList.First;
            while (f != null)
            {
                Fleet fleet = f.Value;
                if (fleet.NumShips == 0)
                {
                    f = f.Next;
                    FleetList.Remove(fleet);
                }
                else
                {
                    f = f.Next;
                }
            }
        }

        #region Iteating over fleets without memory allocation

        /// <summary>
        /// Yields each fleet in the square's chain, in tag order.
        /// </summary>
        public static IEnumerable InSquare(SPos s)
        {
            Fleet f = fleetMap[s.X, s.Y];
            while (f != null)
            {
                yield return f;
                f = f.NextFleet;
            }
        }

        /// <summary>
        /// Only p's fleets in the square, in chain order.
        /// </summary>
        public static IEnumerable InSquare(Player p, SPos s)
        {
            Fleet f = fleetMap[s.X, s.Y];
            while (f != null)
            {
                // Return all friendly fleets at this location
                if (f.Player == p)
                {
                    yield return f;
                }
                f = f.NextFleet;
            }
        }

        /// <summary>
        /// Unlike GetFleetSymbolIndex, Enemy does not explicitly exclude p's own fleets, and
        /// Neutral means not at war rather than at peace.
        /// </summary>
        public static IEnumerable InSquare(Player p, SPos s, FleetRelation fr)
        {
            Fleet f = fleetMap[s.X, s.Y];
            while (f != null)
            {
                // Return the fleets at this location that match the relation
                switch (fr)
                {
                    case FleetRelation.Own:
                        if (f.Player != p)
                        {
                            break;
                        }
                        yield return f;
                        break;
                    case FleetRelation.NotOwn:
                        if (f.player == p)
                        {
                            break;
                        }
                        yield return f;
                        break;
                    case FleetRelation.Enemy:
                        if (!Game.Diplomacy.AtWar(p, f.Player))
                        {
                            break;
                        }
                        yield return f;
                        break;
                    case FleetRelation.Neutral:
                        if (!Game.Diplomacy.AtWar(p, f.Player))
                        {
                            yield return f;
                        }
                        break;
                }
                f = f.NextFleet;
            }
        }

        /// <summary>
        /// Walks FleetList, so p's fleets come in creation-turn then tag order.
        /// </summary>
        public static IEnumerable FleetsOf(Player p)
        {
            foreach (Fleet f in FleetList)
            {
                if (f.Player == p)
                {
                    yield return f;
                }
            }
        }

        #endregion        

        /// <summary>
        /// Replaces both static collections with loaded ones. The square chains and flags inside
        /// the loaded fleets must already agree with the map.
        /// </summary>
        internal static void OnLoadGame(Fleet[,] map, List<Fleet> list)
        {
            fleetMap = map;
            _fleetList = new LinkedList<Fleet>(list);
        }

        /// <summary>
        /// Ships of a single type are described by count and name, with transports marked as loaded
        /// if any ship carries cargo. Mixed fleets use the generic count string. The list must not
        /// be empty.
        /// </summary>
        public static string GetFleetDescription( List<Ship> ships)
        {
            string s;
            List<List<Ship>> lst = Utils.Group<Ship>(ships, (x, y) => x.Type == y.Type);
            if (lst.Count == 1)
            {
                ShipType st = ships[0].Type;
                string plStr = (ships.Count == 1 ? st.Name : st.Plural);
                if (st.TransportCapacity > 0)
                {
                    bool cargo = ships.Exists(x => x.Cargo != null);
                    if (cargo)
                    {
                        s = Convert.ToString(ships.Count) + StringDB.LOC[831] + plStr; // " loaded with "
                    }
                    else
                    {
                        s = Convert.ToString(ships.Count) + StringDB.LOC[832] + plStr; // " unloaded "
                    }                    
                }
                else
                {
                    s = ships.Count + " " + plStr;
                }

            }
            else
            {
                s = String.Format(StringDB.LOC[833], ships.Count); // "Fleet (" + NumShips + " ships)"
        }
            return s;
        }

        #region Fleet desync checks
        
        /// <summary>
        /// This class is used to load fleet data, with methods to check for matching with the actual fleet data
        /// This is used to detect when the game has desynced between two peers
        /// </summary>
        private class FleetSyncInfo
        {
            /// <summary>
            /// Fields follow the record layout written by GetSyncCheckInfo: owner index, position,
            /// destination and ship count, then one (type index, order tag) pair per ship, all as
            /// Int32.
            /// </summary>
            public int PlayerIndex;
            public int PosX, PosY;
            public int DestX, DestY;
            public int NumShips;
            public List<Pair<int, int>> Ships;

            /// <summary>
            /// Reads exactly one fleet record; a truncated stream throws, which CheckSyncData
            /// treats as a corrupt packet.
            /// </summary>
            public FleetSyncInfo(BinaryReader br)
            {
                PlayerIndex = br.ReadInt32();
                PosX = br.ReadInt32();
                PosY = br.ReadInt32();
                DestX = br.ReadInt32();
                DestY = br.ReadInt32();
                NumShips = br.ReadInt32();
                Ships = new List<Pair<int, int>>(NumShips);
                for (int i = 0; i < NumShips; i++)
                {
                    int t = br.ReadInt32();
                    int o = br.ReadInt32();
                    Ships.Add(new Pair<int, int>(t, o));
                }
            }

            public bool Matches(Fleet f)
            {
                if (f.player.Index != PlayerIndex)
                {
                    return false;
                }
                if (f.Pos.X != PosX)
                {
                    return false;
                }
                if (f.Pos.Y != PosY)
                {
                    return false;
                }
                if (f.Destination.X != DestX)
                {
                    return false;
                }
                if (f.Destination.Y != DestY)
                {
                    return false;
                }
                if (f.NumShips != NumShips)
                {
                    return false;
                }

                // The NumShips check above guarantees that Ships has an entry for each ship walked
                // here.
                int i = 0;
                foreach (Ship s in f)
                {
                    if (s.Type.Index != Ships[i].first)
                    {
                        return false;
                    }
                    if (s.GetOrderTag() != Ships[i].second)
                    {
                        return false;
                    }
                    i++;
                }
                return true;
            }
        }
        
        /// <summary>
        /// Writes one record per on-map fleet in FleetList order. A peer with the same game state
        /// yields the same bytes.
        /// </summary>
        public static byte[] GetSyncCheckInfo()
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            foreach (Fleet f in FleetList)
            {
                if (f.OnFleetMap)
                {
                    bw.Write(f.player.Index);
                    bw.Write(f.Pos.X);
                    bw.Write(f.Pos.Y);                    
                    bw.Write(f.Destination.X);
                    bw.Write(f.Destination.Y);
                    bw.Write(f.NumShips);
                    foreach (Ship s in f)
                    {
                        bw.Write(s.Type.Index);
                        bw.Write(s.GetOrderTag());
                    }
                }
            }
            
            // GetBuffer returns the stream's whole internal buffer, which can be larger than what
            // was written, so it is trimmed to the write position.
            byte[] bytes = ms.GetBuffer();
            int len = (int)ms.Position;
            bw.Close();
            ms.Close();
            
            Array.Resize<byte>(ref bytes, len);
            return bytes;
        }

        /// <summary>
        /// Parses every record in the peer's bytes, failing on any unreadable data. It then
        /// compares them, in order, with the local on-map fleets, failing if the peer has fewer
        /// records or any record differs.
        /// </summary>
        public static bool CheckSyncData(byte[] bytes)
        {
            MemoryStream ms = new System.IO.MemoryStream(bytes);
            BinaryReader br = new BinaryReader(ms);

            List<FleetSyncInfo> l = new List<FleetSyncInfo>();
            int maxPos = bytes.Length;
            try
            {
                while (br.BaseStream.Position < maxPos)
                {
                    FleetSyncInfo fsi = new FleetSyncInfo(br);
                    l.Add(fsi);
                }
            }
            catch
            {
                // Corrupt packet 
                return false;
            }
            finally
            {
                br.Close();
                ms.Close();
            }

            int i = 0;
            // The walk uses the same FleetList order and OnFleetMap filter as GetSyncCheckInfo, so
            // matching states line up record by record.
            foreach (Fleet f in FleetList)
            {
                if (f.OnFleetMap)
                {
                    if (i >= l.Count)
                    {
                        return false;
                    }
                    if (!l[i].Matches(f))
                    {
                        return false;
                    }
                    i++;
                }
            }
            return true;
        }
        #endregion

        #endregion
    }
}
