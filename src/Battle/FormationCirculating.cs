using System;
using System.Collections.Generic;
using SlimDX;
using Cydato;

namespace Armada2526.Battle {
	/// <summary>
	/// A formation that sends ships around in circles.
	/// </summary>
	abstract internal class FormationCirculating : Formation {
		#region Abstract Members

		/// <summary>
		/// Answers true while the formation is changing size due to a spacing change.
		/// </summary>
		public abstract bool Resizing { get; }

		/// <summary>
		/// Answers true if the ship is close enough to its final place that it can
		/// join the formation.
		/// </summary>
		/// <param name="s">a ship</param>
		protected abstract bool CloseEnoughToGetSlot(BShip s);

		/// <summary>
		/// Called when spacing changes, this method saves the old values and sets the
		/// new ones, usually resulting in an increase in total size of the formation
		/// </summary>
		protected abstract void SetResizeData();

		/// <summary>
		/// Called once per frame while resizing is in progress.
		/// </summary>
		protected abstract void DoResizing();

		/// <summary>
		/// Answers true if the formation can be moved without losing formation due to the total
		/// size of all the paths.
		/// </summary>
		/// <param name="target">the site the center is being asked to drift to</param>
		/// <returns></returns>
		protected abstract bool CanDriftToo(Vector3 target);

		/// <summary>
		/// Round-robin cursor into Ships for ReduceEntropy, so successive frames resume where the
		/// last one stopped instead of always testing the first ships.
		/// </summary>
		private int nextEntropyShip;
		private int _numSegments = 16;
		/// <summary>
		/// Indexed by line number, so it holds at most ten lines; each entry is filled by
		/// SetLineSpeeds.
		/// </summary>
		private float[] _lineSpeed = new float[10];
		private float _resizeChangeAmount = 20;
		protected readonly float directionChangeRate = 0.15f;

		#endregion

		#region Constructors

		public FormationCirculating() {
		}

		public FormationCirculating(List<BShip> shipList)
			: base(shipList) {
		}

		#endregion

		#region Properties

		protected override int NumSegments {
			get {
				return _numSegments;
			}
			set {
				_numSegments = value;
			}
		}

		/// <summary>
		/// The speed of the leader ship in each one of the lines (or float.MaxValue
		/// if that line is empty)
		/// </summary>
		public virtual float[] LineSpeed {
			get {
				return _lineSpeed;
			}
			protected set {
				_lineSpeed = value;
			}
		}

		/// <summary>
		/// Controls the maximum amount by which the formation size can change.  (This is
		/// measured as the distance traveled from the start of the formation to the end).
		/// When spacing changes, this amount is added to the size until the new spacing
		/// takes effect.
		/// </summary>
		public float ResizeChangeAmount {
			get {
				return _resizeChangeAmount;
			}
			set {
				_resizeChangeAmount = value;
			}
		}
		#endregion



		#region Formation Methods

		public override int MinLinesAllowed {
			get {
				return 1;
			}
		}

		/// <summary>
		/// Resets the formation.
		/// </summary>
		public override void Initialize() {
			Reset();
		}

		/// <summary>
		/// Update all aspects of the formation for this frame.
		/// </summary>
		public override void Update() {
			CheckForKeyShip();

			// By default each ship is tested for a swap once per frame; this is raised to four
			// passes per ship while resizing.
			int shipsReducingEntropy = Ships.Count;

			// If already resizing, perform the resize.  TargetPosition is ignored
			// while formation is changing size.
			if (Resizing) {
				DoResizing();
				shipsReducingEntropy = Ships.Count * 4;
			}

			// Drift the center of the formation toward the target position
			if (TargetPos != Center) {
				DoDriftTarget();
			}

			// If the direction the formation is facing hasn't changed to its
			// desired direction, continue the process
			if (Dir != TargetDir) {
				DoChangingDirection();
			}

			// This function swaps slots in a way which makes paths nearly
			// as short as possible.
			ReduceEntropy(shipsReducingEntropy);

			// This portion puts ships which should be formed up in a position
			// such that they remain formed up.  This is done by watching the
			// parametric positions of the ships involved.  If a ship is out
			// of position, it is given a speed boost, and the speed boost is
			// taken over by the following ship when it draws even.
			foreach (Formation.Slot s in Slots) {
				BShip b = s.Ship;
				if (b != null) {
					BShip k = KeyShips[b.Line];
					if (k != null && b != k && b.Mover.ParametricPosition >= 0) {
						// This is the actual difference in position between
						// ship and keyship
						float paramDifference = k.Mover.ParametricPosition - b.Mover.ParametricPosition;

						// This is the desired difference in position
						float desiredDiff = paramDifference;
						// Removes the key ship's own slot offset relative to its path start,
						// leaving a gap measured between slot positions rather than raw path
						// positions.
						desiredDiff -= (k.Slot.ParametricOffset - k.Slot.PathPosition);
						desiredDiff += (s.ParametricOffset - s.PathPosition);

						// Wraps the gap into roughly -NumSegments/2..NumSegments/2 so a ship just
						// behind the loop seam is not treated as almost a full lap behind. With 16
						// segments a gap of 15 becomes -1.
						if (desiredDiff > NumSegments / 2) {
							desiredDiff -= NumSegments;
						}
						if (desiredDiff < -NumSegments / 2) {
							desiredDiff += NumSegments;
						}

						// Convert to ship parametrics
						float desiredShipParam = b.Mover.ParametricPosition + desiredDiff;
						if (desiredShipParam > NumSegments / 2) {
							desiredShipParam -= NumSegments;
						}
						if (desiredShipParam < -NumSegments / 2) {
							desiredShipParam += NumSegments;
						}

						// Gaps within 0.02 of a segment count as in place, and the ship simply
						// matches the line speed.
						if (Math.Abs(desiredDiff) > 0.02) {
							// If paramDifference == 0, the ship is in position.
							// Otherwise, it needs to move to a final correct
							// position.
							float diffRatio = Math.Abs(desiredDiff) * 2f;
							diffRatio = Cydato.Utils.Clamp(diffRatio, 0, 0.2f);
							float speed = b.Mover.Speed;
							if (desiredDiff > 0 && speed < LineSpeed[b.Line] * (1 + diffRatio)) {
								b.Mover.SpeedUp(0.02f);
							}
							if (desiredDiff < 0 && speed > LineSpeed[b.Line] * (1 - diffRatio)) {
								b.Mover.SlowDown(0.02f);
							}
						} else {
							b.Mover.Speed = LineSpeed[b.Line];
						}

						// The last part of this has to do with ship spacing.  The idea
						// is to stagger the ships just behind the keyship in a more or
						// less triangular or arrow-shaped formation.  This is vulnerable
						// to being pinched.
						int loc = Slots.IndexOf(s);
						Slot nextSlot;
						if (loc < Slots.Count - 1) {
							nextSlot = Slots[loc + 1];
						} else {
							// Slots are treated as a ring, so the last slot's neighbour is slot 0.
							nextSlot = Slots[0];
						}
						if (nextSlot.Ship != null
							&& s.Line == nextSlot.Line
							&& nextSlot.Ship != KeyShips[b.Line]) {
							float diff = nextSlot.Ship.Mover.ParametricPosition - b.Mover.ParametricPosition;
							diff -= (nextSlot.ParametricOffset - nextSlot.PathPosition);
							diff += (s.ParametricOffset - s.PathPosition);
							if (diff > NumSegments / 2) {
								diff -= NumSegments;
							}
							if (diff < -NumSegments / 2) {
								diff += NumSegments;
							}

							// This neighbour correction only moves speed toward the line speed. It
							// speeds up only below LineSpeed and slows down only while at or above
							// half of it, so it cannot push a ship outside that band.
							if (Math.Abs(diff) > 0.05) {
								// Speed up to catch up to the next ship in the formation
								if (diff > 0
									&& b.Mover.Speed < nextSlot.Ship.Mover.Speed * 1.1f
									&& b.Mover.Speed < LineSpeed[b.Line]) {
									b.Mover.SpeedUp(0.01f);
								}
								// Slow down a little bit to stay in contact with the
								// next ship in the formation
								if (diff < 0
										&& b.Mover.Speed > nextSlot.Ship.Mover.Speed * 0.9f
										&& b.Mover.Speed >= LineSpeed[b.Line] / 2) {
									b.Mover.SlowDown(0.01f);
								}
							}
						}
					} else if (b == k) {
						// Adjust the key ship to match the designated line speed
						if (b.Mover.Speed > LineSpeed[b.Line] * 1.02f) {
							b.Mover.SlowDown(0.02f);
						} else if (b.Mover.Speed < LineSpeed[b.Line] * 0.98f) {
							b.Mover.SpeedUp(0.02f);
						}
					}
				}
			}

			// Add ships which have joined the formation
			for (int i = 0; i < Ships.Count; i++) {
				if (Ships[i].Slot == null) {
					BShip b = Ships[i];
					if (CloseEnoughToGetSlot(b)) {
						// This assumes an empty slot exists on the ship's line. ShipsAdded creates
						// slots up to ShipsPerLine, so normally there is one; a null here would
						// throw on the next line.
						Formation.Slot s = FindNearestEmptySlot(b.Pos3, b.Line);
						s.Ship = b;
						Ships[i].Slot = s;
						// Convert the ship to following the formation
						AssignFormationPath(s, s.ParametricOffset);
						b.Mover.JoinPathAfterNearest();
					}
				}
			}
		}

		/// <summary>
		/// Given a slot and a starting parametric position on the track which is desired to
		/// occur at the current time, determines the path based on the track function
		/// and sets it into the slot's ship.
		/// </summary>
		/// <param name="sl">a slot to assign a path to</param>
		/// <param name="startParam">a parametric position</param>
		protected virtual void AssignFormationPath(Formation.Slot sl, float startParam) {
			BShip b = sl.Ship;
			b.ClearPath();
			for (int i = 0; i < NumSegments; i++) {
				// Builds one spline point per segment starting at startParam. ParamToPosAbs wraps
				// the parameter, so values past NumSegments are allowed.
				float param = startParam + i;
				Vector3 vec = ParamToPosAbs(param, sl.Line);
				b.Path.AddSplinePoint(vec);
			}
			b.Path.SetLoopToStart();
			sl.PathPosition = startParam;
		}

		/// <summary>
		/// Called whenever ships get added to the formation
		/// </summary>
		protected override void ShipsAdded() {
			SortShipsIntoLines();

			// Count existing slots
			int[] emptySlots = new int[NumLines];
			foreach (Slot sl in Slots) {
				emptySlots[sl.Line]++;
			}

			// Add needed empty slots
			for (int i = 0; i < NumLines; i++) {
				int numNeeded = ShipsPerLine[i] - emptySlots[i];
				for (int ii = 0; ii < numNeeded; ii++) {
					Slot sl = new Slot();
					sl.Line = i;
					Slots.Add(sl);
				}
			}

			// The resize target is set after the slots exist, so the new size accounts for the
			// added ships. RespaceSlots then spreads the slots out to match.
			SetResizeData();

			RespaceSlots();

			if (touchShips) {
				SetPathForShipsWithoutSlots();
			}
		}

		/// <summary>
		/// Called whenever a ship is removed from the formation
		/// </summary>
		protected override void ShipsRemoved(int line) {
			for (int i = 0; i < Slots.Count; i++) {
				// Stops once slot and ship counts match, so only surplus empty slots on the given
				// line are removed. The index is decremented after each removal to account for the
				// shifted list.
				if (Slots.Count <= Ships.Count) {
					break;
				}
				if ((Slots[i].Ship == null) && (Slots[i].Line == line)) {
					Slots.Remove(Slots[i]);
					i--;
				}
			}

			RespaceSlots();
		}

		/// <summary>
		/// Called whenever the spacing changes
		/// </summary>
		protected override void SpacingChanged() {
			SetResizeData();
		}

		/// <summary>
		/// Called whenever the center point of the formation changes
		/// </summary>
		protected virtual void CenterChanged() {
			// Clear key ships (formation will recalibrate)
			ClearKeyShips();

			// Loop through all ships in the formation and set their path to the
			// formation starting at their current formational offset
			foreach (BShip sh in Ships) {
				sh.ClearPath();
				if (sh.Slot != null) {
					AssignFormationPath(sh.Slot,
						sh.Slot.ParametricOffset + sh.Mover.ParametricPosition);
					sh.Mover.JoinPathAfterNearest();
				} else {
					sh.Path.AddSplinePoint(Center);
				}
			}
		}

		/// <summary>
		/// Called whenever the number of lines changes
		/// </summary>
		protected override void NumLinesChanged() {
			Reset();
		}

		/// <summary>
		/// Called whenever the target direction changes
		/// </summary>
		protected override void TargetDirChanged() {
		}

		/// <summary>
		/// Gets the tangent at a line and a parametric position on the line
		/// </summary>
		/// <param name="p"> A parametric position </param>
		/// <param name="ln"> A line number.</param>
		/// <returns>The tangent vector at position p on line ln. </returns>
		protected virtual Vector3 ParamToTangentAbs(float p, int ln) {
			Vector3 v1 = ParamToPosAbs(p, ln);
			float p2 = p + 0.001f;
			// Steps a small amount ahead, wrapping at the seam, and returns the finite difference.
			// The result is an unnormalised direction whose length is tiny.
			if (p2 >= NumSegments) {
				p2 -= NumSegments;
			}
			Vector3 v2 = ParamToPosAbs(p2, ln);
			return v2 - v1;
		}

		/// <summary>
		/// Given a point in space, determines the closest point on the formation.
		/// </summary>
		/// <param name="p">A point in 3d space</param>
		/// <param name="pointsToTest">The number of points on each line to check</param>
		/// <returns>The nearest point on the formation</returns>
		protected override Vector3 ClosestPointTo(Vector3 p, int pointsToTest) {
			Vector3 closestPoint = Vector3.Zero;
			float closestDist = float.MaxValue;

			for (int i = 0; i < NumLines; i++) {
				for (int ii = 0; ii < pointsToTest; ii++) {
					// Samples evenly spaced parameters. For example, with 16 segments and 32
					// points the step is 0.5. Distances are compared as squares to skip the square
					// root.
					float ppos = (float)ii * (float)NumSegments / (float)pointsToTest;
					Vector3 pp = ParamToPosAbs(ppos, i);
					float dist = (p - pp).LengthSquared();
					if (dist < closestDist) {
						closestDist = dist;
						closestPoint = pp;
					}
				}
			}

			return closestPoint;
		}

		/// <summary>
		/// Changes the center point of the formation
		/// </summary>
		/// <param name="target">Destination</param>
		/// <param name="moveFormed">Whether to retain formation or not</param>
		public override void MoveTo(Vector3 target, bool moveFormed) {
			// Drifting keeps the ships in formation but is only allowed when CanDriftToo accepts
			// the target. Otherwise the center jumps and every path is rebuilt.
			if (moveFormed && CanDriftToo(target)) {
				TargetPos = target;
				TraceInfo("Drift to new position " + target);
			} else {
				TraceInfo("Move to new position " + target);
				Center = target;
				TargetPos = target;
				CenterChanged();
			}
		}

		/// <summary>
		/// Move the formation to a new location.
		/// </summary>
		/// <param name="target">the site the center of the formation should be moved to</param>
		/// <param name="finalFacing">the direction the formation will be facing when it arrives</param>
		/// <param name="moveFormed">whether the formation's geometry is a priority</param>
		public override void MoveTo(Vector3 target, Vector3 finalFacing, bool moveFormed) {
			// The sign is negated to match the rotation in ParamToPosAbs, which turns by -Dir in
			// the usual X/Y sense.
			TargetDir = (float)-Math.Atan2(finalFacing.Y, finalFacing.X);
			MoveTo(target, moveFormed);
		}

		/// <summary>
		/// Position the formation
		/// </summary>
		/// <param name="pos">Where the formation is to be placed</param>
		/// <param name="Dir">Direction the formation is to be facing</param>
		public override void Deploy(Vector3 pos, Vector3 Dir) {
			Center = pos;
			TargetPos = Center;
			Initialize();
			foreach (BShip b in Ships) {
				Slot sl = FindNearestEmptySlot(Center, b.Line);
				b.Slot = sl;
				sl.Ship = b;
				if (touchShips) {
					AssignFormationPath(sl, sl.ParametricOffset);
					Vector3 normDir = Dir;
					normDir.Normalize();
					Vector3 deployPos = Formation.GetFreeDeploymentPosition(b, b.Path.PathStart, normDir);
					b.SetInitialPosAndDir(deployPos, normDir);
				}
			}
		}

		#endregion

		#region Math Methods


		/// <summary>
		/// Convenience method so that any ship not in a slot as of this method call
		/// gets a default path.
		/// </summary>
		protected void SetPathForShipsWithoutSlots() {
			for (int i = 0; i < Ships.Count; i++) {
				if (Ships[i].Slot == null) {
					Ships[i].ClearPath();
					Ships[i].Path.AddSplinePoint(Center);
				}
			}
		}

		/// <summary>
		/// Drifts the center of the formation one frame toward the target position,
		/// constrained by ResizeChangeAmount.
		/// </summary>
		protected void DoDriftTarget() {
			var maxamt = ResizeChangeAmount;

			var dist = TargetPos - Center;

			//  if the length of the target vector is less than max, then
			//  set the center equal to the TargetPos. Otherwise, adjust
			//  the center by the max amount
			if (dist.LengthSquared() < maxamt * maxamt) {
				Center = TargetPos;
			} else {
				dist.Normalize();
				dist = dist * maxamt;
				Center = Center + dist;
			}

			UpdatePathsInPlace();
		}

		/// <summary>
		/// Reset LineSpeed array so that each line travels at the lowest
		/// Max Speed of its ships (with some margin)
		/// </summary>
		protected virtual void SetLineSpeeds() {
			// Make all line speeds equivalent initially at a value of MaxValue
			for (int i = 0; i < NumLines; i++) {
				LineSpeed[i] = float.MaxValue;
			}
			
			// Loop through all ships and set the line speeds based on ships
			// with minimum MaxSpeed properties.
			foreach (BShip s in Ships) {
				//  Each line is independent
				if (s.Line != -1) {
					var speed = s.MaxSpeed;
					//  We want a little bit of a buffer for finer adjustment
					speed *= 0.8f;
					//  Only update the LineSpeed if the speed is less than
					//  the minimum of the previous speeds
					if (speed < LineSpeed[s.Line]) {
						LineSpeed[s.Line] = speed;
					}
				}
			}

			// Loop through the line speed array and check to see if there are
			// any unmoved values. We want a general direction for every part
			// of the formation, so assign regular speed to unmoved entries.
			for (int i = 0; i < NumLines; i++) {
				// A line with no ships gets a default speed of 1000 so its entry never stays at
				// float.MaxValue.
				if (LineSpeed[i] == float.MaxValue) {
					LineSpeed[i] = 1000f;
				}
			}
		}

		/// <summary>
		/// Changes the direction the formation is facing
		/// </summary>
		protected virtual void DoChangingDirection() {
			// Wraps the difference into -PI..PI so the formation turns the shorter way.
			double diff = TargetDir - Dir;
			if (diff > System.Math.PI) {
				diff -= System.Math.PI * 2;
			}
			if (diff < -System.Math.PI) {
				diff += System.Math.PI * 2;
			}
			if (diff < 0) {
				Dir -= directionChangeRate;
				// Clamping to TargetDir uses the wrapped difference, so it agrees with the
				// turning direction near the ±PI seam.
				if (diff >= -directionChangeRate) {
					Dir = TargetDir;
				}
			} else if (diff > 0) {
				Dir += directionChangeRate;
				if (diff <= directionChangeRate) {
					Dir = TargetDir;
				}
			}

			UpdatePathsInPlace();
		}

		/// <summary>
		/// Resets the formation (clears all slots and reassigns ships too)
		/// </summary>
		protected void Reset() {
			ClearSlots();

			ClearKeyShips();

			SortShipsIntoLines();

			SetSizeData();

			Slots.Clear();

			CreateEmptySlots();

			SetLineSpeeds();

			if (touchShips) {
				SetAllShipsToAverageSpeed();
				SetPathForShipsWithoutSlots();
			}
		}

		/// <summary>
		/// Leader slots are reassigned whenever a slot is empty
		/// </summary>
		protected void CheckForKeyShip() {
			bool anyNull = false;
			for (int i = 0; i < NumLines; i++) {
				if (KeyShips[i] == null) {
					anyNull = true;
				}
			}

			if (!anyNull) {
				return;
			}

			foreach (BShip b in Ships) {
				// Only a slotted ship that has started its loop can lead a line. The first such
				// ship in Ships order becomes the key ship.
				if (KeyShips[b.Line] == null && b.Slot != null && b.Mover.LoopStarted) {
					KeyShips[b.Line] = b;
					b.Mover.Speed = LineSpeed[b.Line];
					TraceInfo("New key ship for line " + b.Line + " : " + b.ToString());
				}
			}
		}

		/// <summary>
		/// Assigns a new speed to all ships based on their respective
		/// line's speed
		/// </summary>
		protected void SetAllShipsToAverageSpeed() {
			foreach (BShip b in Ships) {
				b.Mover.Speed = LineSpeed[b.Line];
			}
		}

		/// <summary>
		/// Recalculate ship's paths
		/// </summary>
		protected void UpdatePathsInPlace() {
			foreach (Slot sl in Slots) {
				if (sl.Ship != null) {
					float startParam = sl.PathPosition;
					Vector3[] points = new Vector3[sl.Ship.Path.NumPoints];
					for (int i = 0; i < sl.Ship.Path.NumPoints; i++) {
						float p = startParam + i;
						points[i] = ParamToPosAbs(p, sl.Line);
					}
					// Keeps the existing number of path points and only moves them, so ships carry
					// on along their current path instead of rejoining it.
					sl.Ship.Path.UpdateEndPoints(points);
				}
			}
		}

		/// <summary>
		/// ParamToTangentAbs, but with the key ship's parametric position
		/// taken into account
		/// </summary>
		/// <param name="p"> A Parametric position </param>
		/// <param name="line"> A line </param>
		/// <returns>The tangent vector at position p on the line</returns>
		protected Vector3 ParamToTangent(float p, int line) {
			if (KeyShips[line] != null) {
				// Parameters are relative to the line's key ship when one exists, and absolute
				// otherwise.
				p += KeyShips[line].Mover.ParametricPosition;
			}
			return ParamToTangentAbs(p, line);
		}

		/// <summary>
		/// ParamToPosAbs, but with the key ship's parametric position taken
		/// into account
		/// </summary>
		/// <param name="p"> A parametric position </param>
		/// <param name="line"> A line </param>
		protected Vector3 ParamToPos(float p, int line) {
			if (KeyShips[line] != null) {
				p += KeyShips[line].Mover.ParametricPosition;
			}
			return ParamToPosAbs(p, line);
		}

		/// <summary>
		/// Finds the formation slot that is empty and closest to a given point
		/// </summary>
		/// <param name="p">A point</param>
		/// <param name="line">A line to search</param>
		/// <returns>a slot object that is empty, or null if none are free</returns>
		protected Formation.Slot FindNearestEmptySlot(Vector3 p, int line) {
			Slot closest = null;
			float closestDist = float.MaxValue;
			foreach (Formation.Slot sl in Slots) {
				if (sl.Ship == null && sl.Line == line) {
					//  Get the absolute position of the slot with its offset
					//  in mind, and take the distance from p to that position
					Vector3 slotPos = ParamToPos(sl.ParametricOffset, sl.Line);
					Vector3 length = Vector3.Subtract(slotPos, p);
					float dist = length.LengthSquared();

					//  If the slot is closer to p than the last closest slot
					//  until now, update the closest slot to the current slot
					//  and update closestDist 
					if (dist < closestDist) {
						// Either slotPos is behind p to start with, or we hit a strange part
						// of a circulating formation big turn (usually one shorter than the
						// rest).  This tries to detect cases where ships will go to a slot
						// which is behind them.
						Vector3 tangent = ParamToTangent(sl.ParametricOffset, sl.Line);
						// A slot lying behind the ship along the direction of travel gets a large
						// penalty. It is only chosen when every other candidate is penalised as
						// well.
						if (Vector3.Dot(tangent, length) < 0) {
							dist += 10000000000f;
							if (dist >= closestDist) {
								continue;
							}
						}

						//  Otherwise, update info
						closestDist = dist;
						closest = sl;
					}
				}
			}
			return closest;
		}

		/// <summary>
		/// Called frequently to assure that the ships in the formation
		/// travel along the smoothest and shortest paths as they can
		/// </summary>
		/// <param name="num">num of ships to reduce by</param>
		/// <returns>
		/// A value indicating whether or not tbe ships were swapped in any way
		/// </returns>
		protected virtual bool ReduceEntropy(int num) {
			// Each call visits up to num slotted ships, starting from the stored cursor. It stops
			// early after a full wrap back to the first index. Ships without a slot are skipped
			// and do not count toward num.
			int first = nextEntropyShip;
			bool somethingDone = false;
			bool wrapped = false;
			for (int i = 0; i < num; ) {
				int si = nextEntropyShip;
				nextEntropyShip++;
				if (nextEntropyShip >= Ships.Count) {
					nextEntropyShip = 0;
					wrapped = true;
				}
				if (si == first && wrapped) {
					break;
				}

				if (Ships[si].Slot != null) {
					Slot s1 = Ships[si].Slot;

					Vector3 s1Pos = ParamToPos(s1.ParametricOffset, s1.Line);
					Vector3 s2Pos = Ships[si].Pos3;

					Vector3 d1 = Vector3.Subtract(s2Pos, s1Pos);
					float sq_s1 = d1.LengthSquared();

					float bestDev = 100000;
					int bestIndex = -1;
					// Only later indices are checked as partners, so each pair is considered once
					// per pass.
					for (int ii = si + 1; ii < Ships.Count; ii++) {
						// Only swap ships which can perform each others role
						if (Ships[ii].Slot == null) continue;
						var s1o_s = ShipSuitableForLine(Ships[si], Ships[si].Line);
						var s1o_si = ShipSuitableForLine(Ships[si], Ships[ii].Line);
						var s2o_si = ShipSuitableForLine(Ships[ii], Ships[ii].Line);
						var s2o_s = ShipSuitableForLine(Ships[ii], Ships[si].Line);
						// Skips the swap if either ship would be less suited to the other's line
						// than to its own.
						if (s1o_s > s1o_si) continue;
						if (s2o_si > s2o_s) continue;


						Slot s2 = Ships[ii].Slot;

						Vector3 s3Pos = ParamToPos(s2.ParametricOffset, s2.Line);
						Vector3 s4Pos = Ships[ii].Pos3;

						Vector3 d2 = Vector3.Subtract(s4Pos, s3Pos);
						float sq_s2 = d2.LengthSquared();

						Vector3 d3 = Vector3.Subtract(s1Pos, s4Pos);
						float sq_s3 = d3.LengthSquared();

						// Unlike the other three terms, this one is measured from the slot to the
						// other ship's slot position, not to a ship position.
						float sq_s4 = Vector3.Subtract(s3Pos, s2Pos).LengthSquared();

						// Measures the squared-distance gain from swapping, as current distances
						// minus swapped distances. A swap needs a gain above 100000 to be taken.
						float totalDev = sq_s1 + sq_s2 - (sq_s3 + sq_s4);

						if (totalDev > bestDev && CanSwap(si, ii)) {
							bestDev = totalDev;
							bestIndex = ii;
						}
					}
					if (bestIndex != -1) {
						somethingDone = true;
						SwapSlots(si, bestIndex);
						Ships[si].Mover.JoinPathAfterNearest();
						Ships[bestIndex].Mover.JoinPathAfterNearest();
						// Swapped ships drop any catch-up speed and restart at their line's speed.
						Ships[si].Mover.Speed = LineSpeed[Ships[si].Line];
						Ships[bestIndex].Mover.Speed = LineSpeed[Ships[bestIndex].Line];
					}

					i++;
				}
			}
			return somethingDone;
		}

		/// <summary>
		/// Overridden to prevent certain classes from switching slots.
		/// </summary>
		/// <param name="s1">slot to check against</param>
		/// <param name="s2">slot to check against</param>
		protected virtual bool CanSwap(int s1, int s2) {
			return true;
		}

		/// <summary>
		/// Given two slot indexes, swaps the ships.
		/// </summary>
		/// <param name="s1">a slot</param>
		/// <param name="s2">a slot</param>
		protected void SwapSlots(int s1, int s2) {
			Formation.Slot sl1 = Ships[s1].Slot;
			Formation.Slot sl2 = Ships[s2].Slot;
			Ships[s1].Slot = sl2;
			Ships[s2].Slot = sl1;
			sl1.Ship = Ships[s2];
			sl2.Ship = Ships[s1];
			// Each ship adopts the line of its new slot, so LineSpeed and KeyShips lookups follow
			// the swap.
			if (Ships[s1].Line != sl2.Line && KeyShips[Ships[s1].Line] == Ships[s1]) {
				KeyShips[Ships[s1].Line] = null;
			}
			if (Ships[s2].Line != sl1.Line && KeyShips[Ships[s2].Line] == Ships[s2]) {
				KeyShips[Ships[s2].Line] = null;
			}
			Ships[s1].Line = Ships[s1].Slot.Line;
			Ships[s2].Line = Ships[s2].Slot.Line;
			AssignFormationPath(Ships[s1].Slot, sl2.ParametricOffset);
			AssignFormationPath(Ships[s2].Slot, sl1.ParametricOffset);
			Ships[s1].Mover.JoinPathAfterNearest();
			Ships[s2].Mover.JoinPathAfterNearest();
		}

		#endregion

	}
}
