using System;
using System.Collections.Generic;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.DebugAndTest;

namespace Armada2526.Campaign
{
	/// <summary>
	/// Shuttle transports set up to fly between two planets loading and unloading as required
	/// </summary>
	[Serializable]
	class ShuttleRun
	{
		public ShuttleRun(Fleet f, SPos from, SPos to, int times)
		{
			Fleet = f;
			Source = from;
			Destination = to;
			TripsToDo = times;
			Cargo = new List<CargoItem>();
			foreach (Ship p in Fleet)
			{
				if (p.Cargo != null)
				{
					// Identical cargo from several ships is merged into one entry whose Available
					// counts the ships carrying it.
					CargoItem rl = Cargo.Find(delegate(CargoItem x) { return x.Equals(p.Cargo); });
					if (rl == null)
					{
						rl = new CargoItem(p.Cargo);
						rl.Available = 1;
						Cargo.Add(rl);
					}
					else
					{
						rl.Available++;
					}
				}
			}
			// Biggest cargo first, then most plentiful, so Load fills large holds before small
			// cargo can take them.
			Cargo.Sort(
				delegate(CargoItem x, CargoItem y)
				{
					int result = -Comparer<int>.Default.Compare(x.TransportCapacityRequired, y.TransportCapacityRequired);
					if (result != 0)
					{
						return result;
					}
					return -Comparer<int>.Default.Compare(x.Available, y.Available);
				}
			);
			// Starts at 1 because the fleet is already on its first trip when the run is created.
			TripsStarted = 1;

			// Remember who owns the source and destination
			Star s = Game.sMap.GetStarAt(Source);
			if (s != null)
				sourceOwner = f.Player.PlayerBelievedToOwnStar(s.Index);
			s = Game.sMap.GetStarAt(Destination);
			if (s != null)
				destOwner = f.Player.PlayerBelievedToOwnStar(s.Index);
		}

		public Fleet Fleet { get; private set; }

		public SPos Source { get; private set; }

		public SPos Destination { get; private set; }

		public List<CargoItem> Cargo { get; private set; }

		public int TripsToDo { get; private set; }

		/// <summary>
		/// Includes the initial trip left, ie trip in progress works out with one left
		/// </summary>
		public int TripsStarted { get; private set; }

		/// <summary>
		/// Set by Load when the run can never load again, so StartTurn cancels instead of waiting.
		/// </summary>
		private bool shouldCancel;
		public bool Waiting { get; private set; }

		// Save who owns the source and destination to make sure we don't fly into a minefield
		// when we leave a system
		private Player sourceOwner;
		private Player destOwner;

		public bool StartTurn()
		{
			// At the source: check the destination, load and send; at the destination: check the
			// source, the trip count and transports, then return.
			if (Fleet.Pos == Source)
			{
				if (!DestinationValid())
				{
					SendCancelledMessage();
					return false;
				}

				// An empty cargo list means the run flies without loading.
				if (Cargo.Count == 0)
				{
					Dispatch();
				}
				else if (Load())
				{
					Dispatch();
				}
				else if (!shouldCancel)
				{
					// Wait till the materials we want are available
					Waiting = true;
				}
				else
				{
					SendCancelledMessage();
					return false;
				}

				// A trip only counts once the fleet actually leaves the source.
				if (!Waiting)
				{
					TripsStarted++;
				}

			}
			else if (Fleet.Pos == Destination)
			{
				if (!SourceValid())
				{
					SendCancelledMessage();
					return false;
				}

				// TripsToDo 0 means unlimited trips.
				if (TripsToDo != 0 && TripsStarted == TripsToDo)
				{
					SendCompletedMessage();
					return false;
				}

				if (Cargo.Count > 0 && !CheckValidTransports())
				{
					SendCancelledMessage();
					return false;
				}

				Dispatch();
			}
			else if (Fleet.Destination == Fleet.Pos)
			{
				// We aren't at the pickup or destination position and aren't going anywhere = trouble!
				SendCancelledMessage();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Send the fleet back where it came from
		/// </summary>
		private void Dispatch()
		{
			if (Fleet.Pos == Destination)
			{
				Fleet.Destination = Source;
			}
			else
			{
				Fleet.Destination = Destination;
			}
			Fleet.SetPath();
			Fleet.NewOrders = true;
			Waiting = false;
		}

		/// <summary>
		/// Check the Source star is still navigable for this player and that we are allowed to serve
		/// that planet.
		/// </summary>
		/// <returns></returns>
		private bool SourceValid()
		{
			if (!Fleet.Player.MovementMask.Allowed(Source))
			{
				// The path to the source isn't navigable
				return false;
			}
			Star s = Game.sMap.GetStarAt(Source);
			if (s != null)
			{
				Player p = Fleet.Player.PlayerBelievedToOwnStar(s.Index);
				// Ownership is as the player believes it; a star now held by the player stays
				// valid even if it changed hands.
				if (p != sourceOwner && p != Fleet.Player)
				{
					// Ownership of source changed
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Check the Destination star is still navigable for this player and that we are allowed to serve
		/// that planet.
		/// </summary>
		/// <returns></returns>
		private bool DestinationValid()
		{
			if (!Fleet.Player.MovementMask.Allowed(Destination))
			{
				// The path to the destination isn't navigable
				return false;
			}
			Star s = Game.sMap.GetStarAt(Destination);
			if (s != null)
			{
				Player p = Fleet.Player.PlayerBelievedToOwnStar(s.Index);
				if (p != destOwner && p != Fleet.Player)
				{
					// Ownership of destination changed
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Used for listboxes etc display
		/// </summary>
		/// <returns></returns>
		public string GetRunsCountDesc()
		{
			// Shows e.g. "(3/5)", or "(3/-)" for an unlimited run.
			return string.Format("({0:d}/{1})", TripsStarted, TripsToDo == 0 ? "-" : TripsToDo.ToString());
		}

		/// <summary>
		/// Load the fleet with materials, return true if some have actually been loaded
		/// </summary>
		/// <returns></returns>
		private bool Load()
		{
			bool loaded = false;

			Colony source = Colony.GetColonyAt(Source);
			if (source == null || source.ControllingPlayer != Fleet.Player)
			{
				// Source colony not available any longer for this purpose
				shouldCancel = true;
				return false;
			}

			int[] toLoad = new int[Cargo.Count];
			for (int i = 0; i < Cargo.Count; i++)
			{
				// Each cargo type is capped by both what the colony holds and how many ships
				// carried it originally.
				toLoad[i] = Math.Min(source.CargoAvailable(Cargo[i]), Cargo[i].Available);
			}

			List<Ship> freeShips = new List<Ship>();
			foreach (Ship s in Fleet)
			{
				if (s.Type.TransportCapacity > 0 && s.Cargo == null)
				{
					freeShips.Add(s);
				}
			}
			// Largest holds first, each taking the first cargo in Cargo's biggest-first order that
			// fits, one cargo item per ship.
			freeShips.Sort(delegate(Ship x, Ship y) 
				{ 
					return -Comparer<int>.Default.Compare(x.Type.TransportCapacity, y.Type.TransportCapacity);
				}
			);
			foreach (Ship s in freeShips)
			{
				// look for some cargo that will fit into this Ship's hold
				for (int j = 0; j < Cargo.Count; j++)
				{
					if (toLoad[j] != 0 && Cargo[j].TransportCapacityRequired <= s.Type.TransportCapacity)
					{
						source.LoadShipWithCargo(s, Cargo[j]);
						toLoad[j]--;
						loaded = true;
						break;
					}
				}
			}
			if (loaded)
			{
				return true;
			}
			
			// Having no cargo this turn is not fatal while some empty transport could still carry
			// a cargo type.
			if (CheckValidTransports())
			{
				// If there are some valid transports, just wait till requirements are met
				return false;
			}
			// No transports and no loading, cancel!
			shouldCancel = true;
			return false;
		}

		/// <summary>
		/// Check if there are Transports suitable for the given cargo
		/// </summary>
		/// <returns></returns>
		private bool CheckValidTransports()
		{
			foreach (Ship p in Fleet)
			{
				if (p.Type.TransportCapacity > 0 && p.Cargo == null)
				{
					for (int i = 0; i < Cargo.Count; ++i)
					{
						if (Cargo[i].TransportCapacityRequired <= p.Type.TransportCapacity)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		private void SendCompletedMessage()
		{
			PMShuttleOver m = new PMShuttleOver(Fleet.GetShips(), Fleet.Pos, false);
			Fleet.Player.AddPlayerMessage(m);
		}

		private void SendCancelledMessage()
		{
			PMShuttleOver m = new PMShuttleOver(Fleet.GetShips(), Fleet.Pos, true);
			Fleet.Player.AddPlayerMessage(m);
		}
	}
}
