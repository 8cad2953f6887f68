/*
 * Arranges ships in up to four side-by-side lines across their facing and moves them as one block.
 * SetSizeData works out each line's width from its ships' widths and each line's depth behind
 * Center from ship lengths. ParamToPosAbs and ParamToTargetPosAbs use those arrays to turn a
 * slot's 0–1 parameter and line index into a world position, around either Center/Dir or
 * TargetPos/TargetDir. MoveTo first re-derives Center and Dir from the ships in the first occupied
 * line. It then either hands off to MoveToUnformed or builds a five-waypoint double-wheel path for
 * each ship. SetSizeData must have run for the current NumLines before any position or move call,
 * since those calls index the line arrays.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using System.Windows.Forms;
using System.Xml.Serialization;
using Armada2526.SlimDX;

namespace Armada2526.Battle
{
	class FormationLineAbreast : StaticFormation
	{
		/// <summary>
		/// Per-line width in world units. SetSizeData first sums the ship widths here, then
		/// overwrites each sum with the spaced length.
		/// </summary>
		float[] lineLengths = null;//just store as straight line here.. 
		float[] lineOffsets = null;
		float[] lineAvgWidth = null;

		/// <summary>
		/// Depth from Center to the back edge of the last line; it is reported as Length and as the
		/// X of Dimensions.
		/// </summary>
		float totalLength;
		/// <summary>
		/// Width of the widest line, reported as the Y of Dimensions.
		/// </summary>
		float longestLine;

		public FormationLineAbreast() { }

        public FormationLineAbreast(List<BShip> shipList) : base(shipList) { }

		public override int MaxLinesAllowed
		{	
			get
			{
				// Integer square root of the ship count, clamped to 1..4. So 3 ships allow 1 line,
				// 10 ships allow 3, 30 ships allow 4, and an empty list still gets 1.
				int m = (int)Math.Sqrt(Ships.Count);
				if (m < 1)
					return 1;
				if (m > 4)
					return 4;
				return m;
			}
		}

		protected override float Length
		{
			get { return totalLength; }
		}

		public override Vector2 Dimensions
		{
			get { return new Vector2(totalLength, longestLine); }
		}

		#region publics

        public override string FormationName()
        {
            return "Line Abreast";
        }

        /// <summary>
        /// Treats each line as a segment between its parameter 0 and parameter 1 ends, and keeps
        /// the nearest point by squared distance; with no lines it returns Vector3.Zero.
        /// </summary>
        protected override Vector3 ClosestPointTo(Vector3 p, int pointsToTest)
        {
            Vector3 closest = Vector3.Zero;
            float closestDist = float.MaxValue;

            for (int i = 0; i < NumLines; i++)
            {
                Vector3 l1 = ParamToPosAbs(0.0f, i);
                Vector3 l2 = ParamToPosAbs(1.0f, i);
                Vector3 testPt = Helper.ClosestPoint(p, l1, l2);
                float dist = (p - testPt).LengthSquared();
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closest = testPt;
                }
            }
            return closest;
        }
        #endregion

		#region propagates

		protected override Vector3 ParamToPosAbs(float p, int ln)
		{
			float off = lineOffsets[ln];

			float prm = (p - .5f) * lineLengths[ln];

			double sin = Math.Sin(Dir);
			double cos = Math.Cos(Dir);
			// Rotates (off, prm) by Dir. With Dir = 0, off runs along +X (the facing) and prm
			// along +Y, so the line lies across the facing.
			float x = (float)(cos * off + sin * prm);
			float y = (float)(cos * prm - sin * off);

			return new Vector3(x + Center.X, y + Center.Y, Center.Z);
		}

		/// <summary>
		/// Same mapping as ParamToPosAbs, but around the destination and its heading, so slot end
		/// positions can be found before the ships arrive.
		/// </summary>
		protected override Vector3 ParamToTargetPosAbs(float p, int ln)
		{
			float off = lineOffsets[ln];

			float prm = (p - .5f) * lineLengths[ln];

			double sin = Math.Sin(TargetDir);
			double cos = Math.Cos(TargetDir);
			float x = (float)(cos * off + sin * prm);
			float y = (float)(cos * prm - sin * off);

			return new Vector3(x + TargetPos.X, y + TargetPos.Y, TargetPos.Z);
		}

		protected override void SetSizeData()
		{
			lineLengths = new float[NumLines];
			lineOffsets = new float[NumLines];
			lineAvgWidth = new float[NumLines];
			int[] numInLine = new int[NumLines];

			//how much space between avg boat width and lines:
			float elCoolI, elCoolW;
			// elCoolI is the gap between ships, as a multiple of the line's average width. elCoolW
			// is the gap behind a line, as a multiple of that line's tallest ship. Unknown values
			// fall back to Close.
			switch (Spacing)
			{
				case Formation.FormationSpacing.Close:
					elCoolI = 1.5f;
					elCoolW = 2.0f;
					break;
				case Formation.FormationSpacing.Loose:
					elCoolI = 2.75f;
					elCoolW = 3.0f;
					break;
				case Formation.FormationSpacing.Open:
					elCoolI = 4.0f;
					elCoolW = 4.0f;
					break;
				default:
					elCoolI = 1.5f;
					elCoolW = 2.0f;
					break;
			}

			//Calculate the avg size for each group:
            foreach (BShip el in Ships)
			{
				// Every ship's Line must be below NumLines, or this indexing throws.
				lineLengths[el.Line] += el.Width;
				numInLine[el.Line] += 1;
			}
			longestLine = 0;
			for (int i = 0; i < NumLines; i++)
            {
                if (numInLine[i] != 0)
                {
                    float avg = lineLengths[i] / numInLine[i];
                    lineAvgWidth[i] = avg;
                    // A line is n ships plus n gaps. Four ships averaging width 10 at Close give
                    // 10 * (1.5*4 + 4) = 100. Empty lines keep length 0.
                    float len = avg * (elCoolI * numInLine[i] + numInLine[i]);
                    lineLengths[i] = len;
                    if (len > longestLine)
                        longestLine = len;
                }
            }

			//find tallest of each line
			float[] tallest = new float[NumLines];
            foreach (BShip el in Ships)
			{
				if (el.Length > tallest[el.Line])
					tallest[el.Line] = el.Length;
			}

			//Find total length, by adding up the depths of the lines, plus the coolness.
			lineOffsets[0] = (float) -tallest[0] / 2;
			for (int i = 1; i < NumLines; i++)
			{
				// Each line sits behind the previous one by half of both tallest lengths plus
				// elCoolW times the previous tallest. Tallest 40 and 40 at Close give -20, then
				// -20 - 40 - 80 = -140.
				lineOffsets[i] = (float) (lineOffsets[i - 1] - (tallest[i] + tallest[i - 1]) / 2 - (tallest[i - 1]) * elCoolW);
			}
			// Depth to the back of the last line; with the offsets above, 140 + 20 = 160.
			totalLength = (float) -lineOffsets[NumLines - 1] + (tallest[NumLines - 1] / 2);

		}

		public override void MoveTo(Vector3 target, bool moveFormed)
		{
			UpdateCenterAndFacing();

			// When the slot and ship counts differ, slots are rebuilt before any slot position is
			// read.
			if (Slots.Count != Ships.Count)
			{
				Reset();
				AssignShipsToSlots(false);
			}

			// GetDirIfMovedTo returns Dir3 itself when the target is within half the front line's
			// length, which the equality test below catches.
			Vector3 newDir = GetDirIfMovedTo(target, false, false);

			//trivial case where we don't have to turn
			if (newDir == Dir3)
			{
				MoveToUnformed(target, false);
				return;
			}

			//too non instructive to form
			if (!moveFormed)
			{
				MoveToUnformed(target, true);
				return;
			}

			//trivial case where we're close to pointing in the right direction
			Vector3 compare = target - Center;
			compare.Normalize();
			// A dot product above 0.98 means less than about 11.5 degrees of turn, too little to
			// wheel for.
			float d = Vector3.Dot(compare, Dir3);
			if (d > .98f)
			{
				MoveToUnformed(target, false);
				return;
			}

			//otherwise start the double wheel entry...
			bool success = MoveWithDoubleWheel(target, newDir);
			if (!success) //success flag returns false if turn step calcs don't work out 
			{
				MoveToUnformed(target, true);
				return;
			}
		}

        /// <summary>
        /// Turns to finalFacing rather than toward the target. TargetDir uses the same
        /// negated-atan2 convention as Dir.
        /// </summary>
        public override void MoveTo(Vector3 target, Vector3 finalFacing, bool moveFormed)
        {
            UpdateCenterAndFacing();

            if (Slots.Count != Ships.Count)
            {
                Reset();
                AssignShipsToSlots(false);
            }
            //too close for instructive motion, jump to it
            if ((Center - target).Length() < 0.5f * lineLengths[0] || !moveFormed)
            {
                TargetDir = -(float)Math.Atan2(finalFacing.Y, finalFacing.X);
                MoveToUnformed(target, false);
                return;
            }

            Vector3 compare = finalFacing;
            compare.Normalize();
            float d = Vector3.Dot(compare, Dir3);
            if (d > .98f)
            {
                MoveToUnformed(target, false);
                return;
            }

            //otherwise start the double wheel entry...
            bool success = MoveWithDoubleWheel(target, finalFacing);
            if (!success) //success flag returns false if turn step calcs don't work out 
            {
                TargetDir = -(float)Math.Atan2(finalFacing.Y, finalFacing.X);
                MoveToUnformed(target, false);
                return;
            }
        }

		#endregion

		#region MoveTo private methods

		/// <summary>
		/// Dir must be set before CalcOffsetCenter runs, because that method compares ships with
		/// slot positions computed from Dir.
		/// </summary>
		protected override void UpdateCenterAndFacing()
		{
			Vector3 newDir = CalcFacing();
			Dir = (float)-Math.Atan2(newDir.Y, newDir.X);
			Vector3 diff = CalcOffsetCenter();
			Center += diff;
		}

		protected override Vector3 GetDirIfMovedTo(Vector3 target, bool flip, bool forceMove)
		{
			// Measures from the centre implied by where the first line's ships actually are, not
			// from the stored Center.
			Vector3 effectiveCenter = Center + CalcOffsetCenter();

			//too close for instructive motion, jump to it
			if ((effectiveCenter - target).Length() < 0.5f * lineLengths[0])
			{
				return Dir3;
			}

			Vector3 interim = target - effectiveCenter;
			interim.Normalize();
			return interim;
		}

		/// <summary>
		/// Plans a two-pivot wheel. The block swings about one end of its current front line,
		/// marches straight, swings about an end of a staging line set projLength behind the target
		/// across finalDir, then marches into place. It returns false before touching any path or
		/// target state when the geometry fails.
		/// </summary>
		private bool MoveWithDoubleWheel(Vector3 target, Vector3 finalDir)
		{
			finalDir.Normalize();

			//find arbitrary points on the fwd axis:
			Vector3 fwdAxis = Dir3;
			double sin = Math.Sin(Dir);
			double cos = Math.Cos(Dir);
			// right is the unit vector across the facing, matching the prm axis of ParamToPosAbs.
			Vector3 right = new Vector3((float)sin, (float)cos, 0);

			//find the most distant point, not accounting for rotation
			float hyp = 0;
			for (int i = 0; i < NumLines; ++i)
				if (lineLengths[i] > hyp)
					hyp = lineLengths[i];

			// Pivots sit beyond each end of the front line by a quarter of the longest line. A
			// front of 100 and a longest line of 120 put them 50 + 30 = 80 from Center.
			float distFromCenter = lineLengths[0] / 2 + .25f * hyp;
			Vector3 leftH = Center + distFromCenter * right;
			Vector3 rightH = Center - distFromCenter * right;

			//find right stick in etc.
			Vector3 movVec = target - Center;
			movVec.Normalize();
			Vector3 up = new Vector3(0, 0, -1);
			Vector3 x = Helper.GetUpFromWorld(movVec, up);
			//now to draw a line of length totalLength + 100 perp to finalDir:
			float projLength = totalLength + 100;
			Vector3 projCenter = target - finalDir * projLength;
			Vector3 projStick = Vector3.Cross(x, finalDir);

			//jimmy something so this is always right..
			Vector3 c = Vector3.Cross(fwdAxis, right);
			Vector3 d = Vector3.Cross(finalDir, projStick);
			// Reverses projStick when its handedness against finalDir differs from right's against
			// the facing, so the L and R ends correspond.
			if (Vector3.Dot(c, d) < 0)
				projStick = -projStick;

			Vector3 leftP = projCenter + projStick * distFromCenter;
			Vector3 rightP = projCenter - projStick * distFromCenter;

			//see if necessary lines intersect:
			float leftDist = (leftH -projCenter).LengthSquared();
			float rightDist = (rightH -projCenter).LengthSquared();
			Vector3 firstPivot, secondPivot, otherEnd;

			// The current-line end nearer the staging centre becomes the first pivot, paired with
			// the staging end on the same side.
			if (leftDist < rightDist)
			{
				firstPivot = leftH;
				secondPivot = leftP;
				otherEnd = rightH;
			}
			else
			{
				firstPivot = rightH;
				secondPivot = rightP;
				otherEnd = leftH;
			}
			
			// If the current and staging lines cross in XY, no wheel between them exists, so the
			// move fails.
			if (Helper.LineSegmentsIntersect(new Vector2(leftH.X, leftH.Y),
				new Vector2(rightH.X, rightH.Y), new Vector2(leftP.X, leftP.Y), new Vector2(rightP.X, rightP.Y)))
					return false;//do MoveToUnformed(target) and return
						
			Vector3 stick2 = secondPivot - firstPivot;
			stick2.Normalize();

			//formation line march edge case:
			Vector3 c2 = Vector3.Cross(fwdAxis, stick2);
			Vector3 d2 = Vector3.Cross(stick2, finalDir);
			// otherAhead: the far end of the current line lies further along the pivot-to-pivot
			// stick than the first pivot.
			bool otherAhead = Vector3.Dot(stick2, otherEnd - firstPivot) > 0;
			if (otherAhead &&
				Vector3.Dot(stick2, finalDir) < 0)
					return false;

			bool flip;
			bool secondParam;
			Matrix firstStick, secondStick;
			Vector3 tempD;
			float dist;

			// In this case the stick itself serves as the march heading: wheel from the facing
			// onto the stick, march its length, then wheel onto finalDir.
			if ((Vector3.Dot(c2, d2) > 0) == !otherAhead)
			{
				tempD = secondPivot - firstPivot;
				dist = tempD.Length();
				tempD.Normalize();
				//normal case..
				firstStick = Helper.MakeRotationMatrix(fwdAxis, tempD, x, out flip);
				secondStick = Helper.MakeRotationMatrix(stick2, finalDir, x, out secondParam);
				// Reverses the first spiral's turn sense when the far end lies ahead along the
				// stick.
				if (Vector3.Dot(stick2, otherEnd - firstPivot) > 0)
					flip = !flip;
			}
			else
			{
				//first iteration through to find out first param..
				if (firstPivot == leftH)
				{
					secondPivot = rightP;
					otherEnd = rightH;
				}
				else
				{
					secondPivot = leftP;
					otherEnd = leftH;

				}
				stick2 = secondPivot - firstPivot;
				float sign = 1;

				Vector3 protoCalcDir = firstPivot - Center;
				if (Vector3.Cross(protoCalcDir, fwdAxis).Z < 0)
					sign = -1;

				float stickLength = stick2.Length();
				// The leg must clear the front's full width over the stick length, so its angle is
				// the asin of that ratio. A width of 160 over a stick of 320 gives 30 degrees and
				// a leg of 320*cos30 ≈ 277. A ratio above 1 fails.
				double param = (2 * distFromCenter) / stickLength;
				if (param > 1 || param < -1)
					return false;//MoveToUnformed(target) and return

				double sinOfParam = Math.Asin(param);
				Matrix firstRotate = Matrix.RotationAxis(x, sign * (float)sinOfParam);
				Vector3 fwdJoin = Vector3.TransformCoordinate(stick2, firstRotate);
				fwdJoin *= (float)Math.Cos(sinOfParam);
				fwdJoin = fwdJoin + firstPivot;
				Vector3 diff = fwdJoin - otherEnd;
				// Fails if the join point lies behind the current line's far end along finalDir.
				if (Vector3.Dot(diff, finalDir) < 0)
					return false;//MoveToUnformed(target) and return;

				Vector3 firstDir = fwdJoin - firstPivot;
				//same formation-march edge-case from above
				if (firstDir.LengthSquared() < 100 * 100)
					return false;

				firstStick = Helper.MakeRotationMatrix(fwdAxis, firstDir, x, out flip);
				Vector3 secondDir = fwdJoin - secondPivot;
				Vector3 tempFinalDir = projStick;
				// The second wheel ends along projStick, reversed when pivoting on leftP.
				if (secondPivot == leftP)
					tempFinalDir = -tempFinalDir;
				secondStick = Helper.MakeRotationMatrix(secondDir, tempFinalDir, x, out secondParam);

				tempD = fwdJoin - firstPivot;
				dist = tempD.Length();
				tempD.Normalize();

				Vector3 diffDir = fwdJoin - firstPivot;
				if (Vector3.Dot(diffDir, otherEnd - firstPivot) > 0)
					flip = !flip;

				if (Vector3.Dot(fwdJoin - secondPivot, finalDir) > 0)
					secondParam = !secondParam;
			}

			// Reached only on success, so the target state changes only when the paths are
			// rebuilt.
			TargetPos = target;
			TargetDir = -(float)Math.Atan2(finalDir.Y, finalDir.X);


			//proto2
			Vector3[] rotedTrgts = new Vector3[Ships.Count];
			// Holds each slotted ship's current slot position; slotless ships keep zero here and
			// are skipped below.
			for (int i = 0; i < Ships.Count; ++i)//record existing params..
			{
				if (Ships[i].Slot != null)
					rotedTrgts[i] = ParamToPosAbs(Ships[i].Slot.ParametricOffset, Ships[i].Line);
			}

			Vector3[,] explicitPoints = new Vector3[Ships.Count, 5];//proto2

			for (int i = 0; i < Ships.Count; ++i)
			{
				BShip el = Ships[i];
				// Subtracting the line offset along the facing moves every line's slot onto the
				// line through Center, so all lines follow the same wheel geometry.
				Vector3 pathPoint = rotedTrgts[i] - fwdAxis * lineOffsets[el.Line];

				// Five waypoints per ship: start, after the first wheel, after the march, after
				// the second wheel, and the final slot.
				explicitPoints[i, 0] = pathPoint;
				pathPoint -= firstPivot;
				pathPoint = Vector3.TransformCoordinate(pathPoint, firstStick);
				pathPoint += firstPivot;
				explicitPoints[i, 1] = pathPoint;
				// A ship right at the pivot barely moves under the rotation, so its waypoint is
				// pushed 2 units further to keep consecutive points apart.
				if ((explicitPoints[i, 0] - pathPoint).LengthSquared() < 1)
				{
					Vector3 toInc = pathPoint - rotedTrgts[i];
					toInc.Normalize();
					explicitPoints[i, 1] = pathPoint + toInc * 2;
				}

				float tempDist = dist;
				pathPoint += tempD * tempDist;
				explicitPoints[i, 2] = pathPoint;

				//final point needs to account for lineOffsets and distance from initial spiral
				//so need to redefine a temp var
				Vector3 temper = secondPivot;
				pathPoint -= temper;
				pathPoint = Vector3.TransformCoordinate(pathPoint, secondStick);
				pathPoint += temper;
				explicitPoints[i, 3] = pathPoint;
				if ((explicitPoints[i, 2] - pathPoint).LengthSquared() < 1)
				{
					Vector3 toInc = pathPoint - explicitPoints[i, 1];
					toInc.Normalize();
					explicitPoints[i, 3] = pathPoint + toInc * 2;
				}

				// The final leg is projLength plus the negative line offset, so rear lines stop
				// short by their depth behind the front.
				pathPoint += finalDir * (projLength + lineOffsets[el.Line]);
				explicitPoints[i, 4] = pathPoint;
			}

			int validShips = 0;
			bool[] inRange = new bool[Ships.Count];
			for (int i = 0; i < Ships.Count; ++i)
			{
				BShip el = Ships[i];
				// A ship counts as in range when it has a slot, is within 500 units of its slot
				// position, and its start waypoint is not behind its heading.
				if (el.Slot == null || (el.Pos3 - rotedTrgts[i]).LengthSquared() > 500 * 500)
					inRange[i] = false;
				else
				{
					Vector3 diff = explicitPoints[i, 0] - el.Pos3;
					if (Vector3.Dot(diff, el.Dir3) < 0)
						inRange[i] = false;
					else
						inRange[i] = true;
				}
				if (inRange[i]) 
					++validShips;
			}
			// If fewer than half qualify (integer division, so 5 ships need 2), none are treated
			// as in range.
			if (validShips < (int) (Ships.Count / 2))
			{
				for (int i = 0; i < Ships.Count; ++i)
				{
					inRange[i] = false;
				}
			}
			
			//compute waitFors
			float[] longestPath = new float[NumLines];
			float[][] pathTime = new float[NumLines][]; 
			for (int i = 0; i < Ships.Count; ++i)
			{
				BShip el = Ships[i];
				el.ClearPath();
				if (el.Slot == null)
					continue;

				el.Path.AddLinePoint(explicitPoints[i, 0], 0);
				el.Path.AddSpiralPoint(explicitPoints[i, 1], x, firstPivot, flip, 0);
				el.Path.AddLinePoint(explicitPoints[i, 2], 0);
				el.Path.AddSpiralPoint(explicitPoints[i, 3], x, secondPivot, secondParam, 0);

				el.Path.AddLinePoint(explicitPoints[i, 4], 0, 0);//final waitfor is 0
				el.Path.FinalDirection = finalDir;
				el.Mover.SetSegmentVelocities();
				float totalTime;
				float[] tempTimes = el.Mover.WalkPathGetTimes(out totalTime);
				if (totalTime > longestPath[el.Line] && inRange[i])
				{
					longestPath[el.Line] = totalTime;
					pathTime[el.Line] = tempTimes;
				}
				if (!inRange[i])
				{
					// Ships not in range join the new path after its nearest point instead of
					// running it from the start.
					el.Mover.JoinPathAfterNearest();
				}
			}
			return true;
		}

		/// <summary>
		/// Averages the headings of slotted ships in the lowest-numbered line that has any. It
		/// falls back to +X when no ship has a slot or the headings cancel out.
		/// </summary>
		private Vector3 CalcFacing()
		{
			//find the first line with non null ships in it...
			int fl;
			bool found = false;
			for (fl = 0; fl < NumLines; fl++)
			{
                foreach (BShip el in Ships)
				{
					if (el.Line == fl && el.Slot != null)
					{
						found = true;
						break;
					}
				}
				if (found)
					break;
			}

			if (!found)
				return new Vector3(1, 0, 0);

			Vector3 toRet = Vector3.Zero;
			int fc = 0;

            foreach (BShip el in Ships)
			{
				if (el.Line == fl && el.Slot != null)
				{
					toRet += el.Dir3;
					fc++;
				}
			}
			if (toRet != Vector3.Zero)
				toRet.Normalize();
			else
				toRet = new Vector3(1.0f, 0.0f, 0.0f);

			return toRet;
		}

		/// <summary>
		/// Averages the gap between where the first occupied line's ships are and where their slots
		/// place them; adding it to Center recentres the formation on those ships.
		/// </summary>
		private Vector3 CalcOffsetCenter()
		{
			//find the first line with non null ships in it...
			int fl;
			bool found = false;
			for (fl = 0; fl < NumLines; fl++)
			{
                foreach (BShip el in Ships)
				{
					if (el.Line == fl && el.Slot != null)
					{
						found = true;
						break;
					}
				}
				if (found)
					break;
			}

			if (!found)
				return new Vector3(0, 0, 0);

			int num = 0;
			Vector3 sum = Vector3.Zero;

            foreach (BShip el in Ships)
			{
				if (el.Line == fl && el.Slot != null)
				{
					sum += el.Pos3 - ParamToPosAbs(el.Slot.ParametricOffset, fl);
					num++;
				}
			}

			// num is at least 1 here, since found guarantees a match in line fl.
			sum /= (float)num;

			return sum;
		}
		#endregion
	}
}
