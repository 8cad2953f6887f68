using System;
using System.Collections.Generic;
using System.Linq;
using SlimDX;
using Armada2526.Battle;

namespace Armada2526.Battle
{
    /// <summary>
    /// Ships cycle around an oval per line: a half arc, a straight run, a second half arc, then a
    /// straight run back, so every line is a closed loop of NumSegments steps.
    /// </summary>
    class FormationCaracole : FormationCirculating
    {
        private float _lineSpacing = minLineSpacing; //distance between the lines of the formation, pretty key value

        private const float minLineSpacing = 700; //used as the above is set
        private const float minDepth = 1000;
        private const float minShipSpacing = 500;
        private int straightSegments; //segments along the middle per line

        /// <summary>
        /// Fixed at ten entries, which is why MaxLinesAllowed caps the line count at 10.
        /// </summary>
        private float[] depth = new float[10]; //in this instnace it's more of a radius
        private float[] straightLength = new float[10]; //lenght of the straight section on the line
        int endSegments = 4;


        bool resizing = true;

        public FormationCaracole()
        {
        }

        public FormationCaracole(List<BShip> shipList)
            : base(shipList)
        {
        }

        protected float LineSpacing
        {
            get { return _lineSpacing; }
            set { _lineSpacing = value; }
        }

        public override bool Resizing
        {
            get
            {
                return resizing;
            }
        }


        public override int MaxLinesAllowed
        {
            get
            {
                // One line per four ships, at least one and at most ten; for example 3 ships give
                // 1 line and 50 ships give 10.
                int ret = Ships.Count / 4;
                if (ret == 0)
                {
                    ret++;
                }

                if (ret > 10) ret = 10;
                return ret;
            }
        }

        public override bool UseFlightLevel
        {
            get
            {
                return false;
            }
        }

        #region overrides

        public override string FormationName()
        {
            return "Formation Caracole";
        }


        public override Vector3 GetShipUpVector(BShip s)
        {

            Vector3 shipDir = s.Dir3;
            shipDir.Normalize();
            Vector3 straightDir = new Vector3(0, 0, -1);
            Vector3 upVector = new Vector3(s.Dir3.X, s.Dir3.Y, 0);
            upVector.Normalize();

            float angle = Vector3.Dot(shipDir, upVector);
            angle = (float)Math.Acos(angle);
            // Maps the angle between the ship heading and its horizontal projection onto 0..1,
            // where 0 is level and 1 is a quarter turn.
            float lerpPercent = (float)(Math.Abs(angle) / (Math.PI * 0.5f));

            float ashT = angle;
            if (ashT > 0)
            {
                Vector3 axis = Dir3;
                Vector3 rightVec = -Vector3.Cross(axis, shipDir);
                rightVec.Normalize();
                straightDir = Vector3.Lerp(straightDir, rightVec, lerpPercent);
                straightDir.Normalize();
            }

            // straightDir should be normal to shipDir, but may not be, so we fix that.

            float t = Vector3.Dot(straightDir, shipDir);
            Vector3 newStright = straightDir - t * shipDir;
            newStright.Normalize();
         
            return newStright;
            
        }


        protected override Vector3 ParamToPosAbs(float p, int ln)
        {  //ln is all ready 0. based
            while (p >= NumSegments) p -= NumSegments;
            while (p < 0) p += NumSegments;
            float x, y, z;

            //Half Arc at start
            if (p < endSegments)
            {
                // Over endSegments steps the angle runs from 0 to PI, which traces half a circle
                // of diameter depth[ln], with z going from 0 up to depth.
                double angle = p * Math.PI / endSegments;
                float arcDepth = depth[ln] * 0.5f;
                x = (float)(arcDepth * Math.Sin(angle));
                z = arcDepth - (float)(arcDepth * Math.Cos(angle));

                x += straightLength[ln] * 0.5f;  // we're now on the straight segment
            }
            //Straight segment
            else if (p < endSegments + straightSegments)
            {
                    float s = p - endSegments;
                    z = depth[ln]; //it's on top of the pivot

                    // Runs x from +half length down to -half length as s goes from 0 to
                    // straightSegments.
                    x = straightLength[ln] * 0.5f - straightLength[ln] * s / (straightSegments);
            }
            //Half Arc in Middle
            else if (p < (2 * endSegments + straightSegments)) //this is the end of the second 0.5 arc 
            {
                float arcSegment = p - (endSegments + straightSegments);
                // Offset by PI so this second half arc brings z back from depth down to 0 on the
                // opposite end.
                double angle = Math.PI+arcSegment * Math.PI / endSegments; 
                float arcDepth = depth[ln] * 0.5f;
                x = (float)(arcDepth * Math.Sin(angle));
                z = arcDepth - (float)(arcDepth * Math.Cos(angle));

                x -= straightLength[ln] * 0.5f;  // we're now on the straight segment going n the opposite driection
            }
            else
            {
                float backStraightSegment = p - (2*endSegments + straightSegments);
                z = 0;
                // The back straight runs x from -half length back to +half length at z = 0, which
                // closes the loop at p = 0.
                x = -straightLength[ln] * 0.5f + straightLength[ln] * backStraightSegment / (straightSegments);
            }

            //Turn the circle by the direction
            y = YPosForLine(ln);


            // Rotates the local (x, y) of the loop by the formation heading Dir before adding
            // Center; z is not rotated.
            double sinDir = Math.Sin(Dir);
            double cosDir = Math.Cos(Dir);
            float _left = (float)(cosDir * x + sinDir * y);
            float _forward = (float)(cosDir * y - sinDir * x);

            return new Vector3(_left + Center.X, _forward + Center.Y, z + Center.Z);
        }

        protected override bool CanDriftToo(Vector3 target)
        {
            Vector3 posDiff = target - Center;
            // Rotates by -Dir, the reverse of ParamToPosAbs, to express the target in the
            // formation's local frame.
            double sinDir = Math.Sin(-Dir);
            double cosDir = Math.Cos(-Dir);
            float _left = (float)(cosDir * posDiff.X + sinDir * posDiff.Y);
            float _forward = (float)(cosDir * posDiff.Y - sinDir * posDiff.X);

            float cmax = YPosForLine(NumLines - 1);
            if (Math.Abs(_left) < straightLength[0] && Math.Abs(_forward) < 2 * cmax) return true;
            return false;
        }

        protected override float LineSizeRatio(int line)
        {
            return 1; //don't expect a caracole to have lines that compensate for speed like other "circular" formations, so no comp needed
        }

        /// <summary>
        /// Must run with ship Line values already assigned, since depth, size and ShipsPerLine are
        /// indexed by line.
        /// </summary>
        protected override void SetSizeData()
        {
            float[] size = new float[NumLines];  // width in metres

            for (int I = 0; I < NumLines; I++)
            {
                depth[I] = 0;
            }

            LineSpacing = 0;

            foreach (BShip s in Ships)
            {
                int i = s.Line;
                // A line's loop diameter comes from its tallest ship, and the line spacing comes
                // from the widest ship in any line.
                if (s.Height > depth[i]) depth[i] = s.Height;  
                size[i] += 2 * s.Length; //used just for straight line.
                           //since we're using an arc right now with fixed spots each ship has to have distance between it in the other ships in the line
                if (s.Width > LineSpacing) LineSpacing = s.Width;
            }

            for(int I = 0; I < NumLines; I++)
            {
                depth[I] += minShipSpacing;
                if (depth[I] < minDepth) depth[I] = minDepth;
                if (Spacing == FormationSpacing.Loose) depth[I] *= 1.3f;
                if (Spacing == FormationSpacing.Open) depth[I] *= 1.7f;
            }

            LineSpacing += 150; // padding
            if (LineSpacing < minLineSpacing) LineSpacing = minLineSpacing;
            if (Spacing == FormationSpacing.Loose) LineSpacing *= 1.3f;
            if (Spacing == FormationSpacing.Open) LineSpacing *= 1.7f;

            straightSegments = 0;

            for (int i = 0; i < NumLines; i++)
            {
                float len = size[i];
                if (len < minShipSpacing*ShipsPerLine[i]) len = minShipSpacing*ShipsPerLine[i];
                if (Spacing == FormationSpacing.Loose) len *= 1.5f;
                if (Spacing == FormationSpacing.Open) len *= 2f;

                //now we remove the size of the straight arcs, basically
                float straightSegmentCircumfrence = (float)(Math.PI * depth[i] );
                len -= straightSegmentCircumfrence;
                // Straights are never shorter than the arc length, so the loop always keeps at
                // least a minimum oval shape.
                if (len < straightSegmentCircumfrence) len = straightSegmentCircumfrence;

                straightLength[i] = len*0.5f; //to easier then half it later

                // Sets the number of straight steps in proportion to the straight/arc ratio; for
                // example len equal to the arc length gives 4 steps. The largest value over all
                // lines is used for every line.
                int l = (int)Math.Ceiling(4 * len / straightSegmentCircumfrence);  //multiply by 4 to get a little "spread" going, in theory, with the minimum semi - circ of 3.14
                if (l > straightSegments) straightSegments = l;
            }

            // Every line shares this step count, so lines with different lengths move at different
            // speeds to stay in step.
            NumSegments = 2 * straightSegments + 2 * endSegments; //# these are steps
        }

        protected override void SetResizeData()
        {
            resizing = true;
        }

        protected override bool CloseEnoughToGetSlot(BShip s)
        {
            Vector3 posDiff = s.Pos3 - Center;
            double sinDir = Math.Sin(-Dir);
            double cosDir = Math.Cos(-Dir);
            float _left = (float)(cosDir * posDiff.X + sinDir * posDiff.Y);
            float _forward = (float)(cosDir * posDiff.Y - sinDir * posDiff.X);

            float dismax = YPosForLine(s.Line);
            // A ship may take a slot only when it lies within one straight length of its own
            // line's offset in both local axes.
            if (Math.Abs(_left) < straightLength[s.Line] && Math.Abs(_forward - dismax) < straightLength[s.Line]) return true;
            return false;
        }

        protected override void DoResizing()
        {
            Reset();
            resizing = false;
        }

        protected override Suitability ShipSuitableForLine(BShip s, int line)
        {
            // for now multirole carriers will only count as attack cruisers; they probably 
            //should still have fighter craft with them

            if (line == 0 || line == NumLines-1) //caritertier lines
            {
                if (s.ShipType.TransportCapacity > 0)
                    return Suitability.NOT_SUITABLE;

                if (s.Type.Defence > s.Type.Attack)
                    return Suitability.PREFFERRED;
                return Suitability.SUITABLE;
            }
            //each line is an X diff from the center line
            if (s.ShipType.TransportCapacity > 0)
                return Suitability.PREFFERRED;
            return Suitability.SUITABLE;
        }

        protected float YPosForLine(int ln)
        {
            int numLines = NumLines;
            // Centres the lines on zero; for example with 3 lines and spacing 700 the offsets are
            // -700, 0 and 700.
            return ln * LineSpacing - (numLines - 1) * LineSpacing / 2;
        }

        #endregion
    }
}
