namespace Armada2526.Campaign
{
    using System.Drawing;
    using Armada2526.CampaignUI;
    using Cydato;

    // Once a starfield with dusty stars is loaded, compute density statistics for that
    // starfield and record it so we don't have to reload all those textures every turn

    class DustAreaDescription
    {
        private TextureElement _textureElement;
        private byte[,] _oddLineDensity;
        private byte[,] _evenLineDensity;

        /// <summary>
        /// Loads the texture's image file from disk once and keeps two density tables built from
        /// it.
        /// </summary>
        public DustAreaDescription(TextureElement te)
        {
            this._textureElement = te;
            string fileName = te.ElementSet.GetDefaultTextureName();
            // Replaces the last four characters, which are assumed to be a dot and a three-letter
            // extension, with ".png".
            fileName = fileName.Substring(0, fileName.Length - 4) + ".png";
            fileName = Armada.GetLastModablePath(fileName);
            Bitmap bm = new Bitmap(fileName);

            this._oddLineDensity = CreateDensityMap(bm, true);
            this._evenLineDensity = CreateDensityMap(bm, false);

            bm.Dispose(); // irrelevant once we've each computed our oddLine & evenLine byte tables
        }

        public TextureElement TextureElement
        {
            get { return this._textureElement; }
        }

        public byte[,] OddLineDensity
        {
            get { return this._oddLineDensity; }
        }

        public byte[,] EvenLineDensity
        {
            get { return this._evenLineDensity; }
        }

        private static byte[,] CreateDensityMap(Bitmap bm, bool odd)
        {
            // If we're examining the texture at 50%, turn our actual dimensions into a set of starmap squares
            float factor = 0.5f;
            // Scales the bitmap to half size and counts squares, rounding up. For example, a
            // 1000-pixel width becomes 500, which on 32-pixel squares gives 16 columns. One more
            // column is added below for the shifted lines.
            int texHSquares = Utils.DivideRoundingUp((int)(bm.Width * factor), StarMapViewer.SmallSquareSize.Width);
            int texVSquares = Utils.DivideRoundingUp((int)(bm.Height * factor), StarMapViewer.SmallSquareSize.Height);

            // Since odd lines are offset visually, we need to leave a space for that
            texHSquares++;

            // For each line...
            byte[,] thisLineDensity = new byte[texHSquares, texVSquares];
            for (int lineV = 0; lineV < texVSquares; lineV++)
            {
                int lineHOffset = 0;
                // Employ a horizontal offset for odd lines
                if ((lineV & 1) == 1)
                {
                    if (!odd)
                        lineHOffset = -(StarMapViewer.SmallSquareSize.Width / 2);
                    else
                        lineHOffset = -(StarMapViewer.SmallSquareSize.Width / 2);
                }

                // For each square...
                for (int squareH = 0; squareH < texHSquares; squareH++)
                {
                    // Calculate the top-left pixel we'll sample from
                    int pixelV = lineV * StarMapViewer.SmallSquareSize.Height;
                    // On odd lines, lineHOffset moves the first square half a square to the left,
                    // so its pixel position can be negative.
                    int pixelH = squareH * StarMapViewer.SmallSquareSize.Width + lineHOffset;

                    // Modify based on what we've been asked to examine...
                    pixelV = (int)(pixelV / factor);
                    // Converts from half-scale coordinates back to full-size bitmap pixels.
                    pixelH = (int)(pixelH / factor);

                    thisLineDensity[squareH, lineV] = GetDensityForSquare(bm, pixelH, pixelV);
                }
            }

            return thisLineDensity;
        }

        /// <summary>
        /// Returns [0,255]
        /// </summary>
        private static byte GetDensityForSquare(Bitmap bm, int px, int py)
        {
            // We'll sample from a 4x4 grid within the square,
            // with equal spaces between each point
            float factor = 0.5f;
            // Dividing by 4 × 0.5 gives a step of half a square in full-size pixels. Four steps
            // therefore cover two squares' width at full size, which is one square at half scale.
            float deltaX = StarMapViewer.SmallSquareSize.Width/(4 * factor);
            float deltaY = StarMapViewer.SmallSquareSize.Height/(4 * factor);

            int density = 0;

            // Get the total alpha values
            for (int sampleH = 0; sampleH < 4; sampleH++)
            {
                for (int sampleV = 0; sampleV < 4; sampleV++)
                {
                    int pixelH = (int)(px + (sampleH * deltaX));
                    int pixelV = (int)(py + (sampleV * deltaY));

                    // Samples outside the bitmap add 0 but are still counted in the divide by 16,
                    // so squares at the edges read as less dense.
                    if (pixelH < 0 || pixelH >= bm.Width
                        || pixelV < 0 || pixelV >= bm.Height)
                        continue; // Don't keep looking in a square that's in a completely nonexistent region

                    Color pixelColor = bm.GetPixel(pixelH, pixelV);
                    density += pixelColor.A;
                }
            }

            // Divide by the number of samples
            byte result = (byte)(density/16);
            // At most 16 × 255 / 16 = 255, so the cast to byte cannot overflow.
            return result;
        }
    }
}
