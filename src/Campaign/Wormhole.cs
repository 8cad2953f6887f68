/*
 * A wormhole links two positions on the campaign map and has a size level that picks its icon and
 * its size description. Unstable wormholes animate each mouth on its own: repeated calls to
 * UpdateAnimation move each mouth's scale through open, closing, closed and opening, and the moves
 * out of the open and closed states happen at random. Icons live in one static array shared by all
 * wormholes. CreateBitmaps must run before GetBitmap is called.
 */
using System;

using CT = Armada2526.CoreTypes;
using Cydato;

using System.Drawing;

namespace Armada2526.Campaign
{
    [Serializable]
    class Wormhole
    {
        /// <summary>
        /// Sizes the shared bitmap array, so Level must stay in 0 to 2 for GetBitmap to succeed.
        /// </summary>
        public const int NumLevels = 3;
        private enum AnimationState { Opening, Open, Closing, Closed };
        /// <summary>
        /// Per-update odds: a closed mouth starts opening with OpenChance, and an open mouth starts
        /// closing with CloseChance.
        /// </summary>
        private const double OpenChance = 0.05;
        private const double CloseChance = 0.04;

        CT.SPos _mouth1;
        CT.SPos _mouth2;
        int _index;
        /// <summary>
        /// One scale and one state per mouth, indexed 0 and 1 like GetMouth, and both start fully
        /// open at 1.
        /// </summary>
        float[] _animScale = { 1, 1 };
        AnimationState[] animState = { AnimationState.Open, AnimationState.Open };
        /// <summary>
        /// Null until CreateBitmaps runs.
        /// </summary>
        static Bitmap[] bitmaps;

        public Wormhole(CT.SPos mouth1, CT.SPos mouth2, int index, int level, bool unstable)
        {
            _mouth1 = mouth1;
            _mouth2 = mouth2;
            _index = index;
            Level = level;
            Unstable = unstable;
        }

        public CT.SPos Mouth1
        {
            get { return _mouth1; }
        }

        public CT.SPos Mouth2
        {
            get { return _mouth2; }
            set { _mouth2 = value; }
        }

        public int Index
        {
            get { return _index; }
        }

        public int Level { get; set; }

        public bool Unstable { get; set; }

        /// <summary>
        /// Returns the array itself, so callers see the scales change as UpdateAnimation runs.
        /// </summary>
        public float[] AnimScale
        {
            get { return _animScale; }
        }

        public void UpdateAnimation()
        {
            if (!Unstable)
                return; // Nothing to see here, move on

            for (int i = 0; i < _animScale.Length; ++i)
            {
                switch (animState[i])
                {
                    case AnimationState.Opening:
                        // Rising from the 0.1 floor takes about nine steps, and the clamp absorbs
                        // float overshoot past 1.
                        _animScale[i] += 0.1f;
                        if (_animScale[i] >= 1f)
                        {
                            _animScale[i] = 1f;
                            animState[i] = AnimationState.Open;
                        }
                        break;
                    case AnimationState.Closing:
                        _animScale[i] -= 0.1f;
                        // A closed mouth keeps a scale of 0.1, never 0.
                        if (_animScale[i] <= 0.1f)
                        {
                            _animScale[i] = 0.1f;
                            animState[i] = AnimationState.Closed;
                        }
                        break;
                    case AnimationState.Open:
                        // With 4% odds per update, an open mouth stays open for about 25 updates
                        // on average.
                        if (Armada.GraphicsRandom.NextDouble() < CloseChance)
                            animState[i] = AnimationState.Closing;
                        break;
                    case AnimationState.Closed:
                        if (Armada.GraphicsRandom.NextDouble() < OpenChance)
                            animState[i] = AnimationState.Opening;
                        break;
                }
            }
        }

        public CT.SPos GetMouth(int n)
        {
            // Any n other than 0 gives Mouth2.
            return n == 0 ? Mouth1 : Mouth2;
        }

        public CT.SPos GetOtherMouth(CT.SPos s)
        {
            // A position matching neither mouth gets Mouth1 back.
            if (s == Mouth1)
                return Mouth2;
            else
                return Mouth1;
        }

        public Bitmap GetBitmap()
        {
            // Throws if CreateBitmaps has not run or if Level is outside 0 to 2.
            return bitmaps[Level];
        }

        public string GetSizeDescription()
        {
            // Any level other than 0 or 1, even a negative one, gets the third string.
            switch (Level)
            {
                case 0:
                    return StringDB.LOC[630];
                case 1:
                    return StringDB.LOC[631];
                default:
                    return StringDB.LOC[632];
            }
        }

        private static bool bitmapsCreated = false;
        public static void CreateBitmaps()
        {
            // The flag makes repeated calls cheap, and level 0 gets the file named for the large
            // icon.
            if (bitmapsCreated)
                return;

            bitmaps = new Bitmap[NumLevels];
            bitmaps[0] = Armada.imageManager.LoadFile("@Large_WormholeIcon");
            bitmaps[1] = Armada.imageManager.LoadFile("@Medium_WormholeIcon");
            bitmaps[2] = Armada.imageManager.LoadFile("@Small_WormholeIcon");
            bitmapsCreated = true;
        }
    }
}
