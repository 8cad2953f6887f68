/*
 * Draws the outline of the area a move mask allows on a map whose rows are offset from one
 * another. For each allowed square in the visible rectangle, it sets one bit for every neighbour
 * inside the map that the mask disallows. The six-bit value is looked up in bitsToTE to get a
 * texture element and a flip, and the resulting coloured element is queued in the renderer, which
 * draws the whole batch at the end. The static constructor loads the textures once, and a test
 * routine draws a fixed set of patterns for checking the artwork.
 */
using System.Drawing;
using Armada2526.Campaign;
using Armada2526.CoreTypes;
using Armada2526.D3DGraphics;

namespace Armada2526.CampaignUI
{
    class MovementBorderRenderer
    {
        /// <summary>
        /// The flip values use the two bits above the six-bit element index, so masking a bitsToTE
        /// entry with 192 yields one of them.
        /// </summary>
        enum Flips { None = 0, H = 64, V = 128, HV = 192 };

        // maps the six neighbour bits to a border element (low 6 bits) and its flip (high 2 bits)
        static int[] bitsToTE = new int[] 
        {
            0, 1, 65, 3, 4, 5, 6, 7, 193, 9, 10, 11, 134, 13, 14, 15, 
            129, 74, 73, 75, 133, 21, 141, 23, 131, 203, 139, 27, 135, 151, 143, 31, 
            68, 70, 69, 71, 36, 37, 101, 39, 197, 205, 85, 87, 229, 45, 46, 47, 
            198, 78, 77, 79, 165, 110, 109, 111, 199, 207, 215, 95, 167, 239, 175, 63
        };
        static Cydato.TextureElement[] borderElements;

        // element, origin row (0 = first row, 1 = row below), x offset, y offset
        static int[,] testElements = new int[,]
        {
            { 63, 0, 0, 0}, { 59, 0, 2, 0}, { 27, 0, 3, 0}, { 31, 0, 4, 0}, { 43, 0, 6, 0}, { 53, 1, 6, 0},
            { 58, 0, 6, 2}, { 29, 0, 7, 2}, { 46, 1, 8, 0}, { 23, 0, 7, 0}, { 55, 0, 10, 0}, { 62, 1, 11, 0},
            { 47, 0, 12, 0}, { 61, 1, 12, 0}, { 51, 0, 0, 4}, { 36, 1, 1, 4}, { 57, 0, 0, 6}, { 30, 0, 1, 6},
            { 15, 0, 1, 4}, { 35, 0, 4, 4}, { 49, 1, 4, 4}, { 56, 0, 4, 6}, { 28, 0, 5, 6}, { 14, 1, 6, 4},
            { 7, 0, 5, 4}, { 39, 0, 11, 4}, { 41, 1, 11, 4}, { 22, 1, 12, 4}, { 53, 0, 10, 6}, { 46, 0, 12, 6},
            { 50, 1, 11, 6}, { 13, 1, 12, 6}, { 60, 0, 11, 8}, { 8, 0, 13, 4}, { 16, 0, 14, 4}, { 32, 1, 15, 4},
            { 1, 0, 14, 6}, { 2, 0, 13, 6}, { 4, 1, 13, 4}, { 39, 0, 1, 8}, { 33, 1, 1, 8}, { 6, 1, 2, 8},
            { 49, 0, 0, 10}, { 14, 0, 2, 10}, { 48, 1, 1, 10}, { 12, 1, 2, 10}, { 60, 0, 1, 12}, { 35, 0, 4, 8},
            { 3, 0, 5, 8}, { 15, 0, 6, 8}, { 57, 1, 4, 8}, { 24, 1, 5, 8}, { 28, 1, 6, 8}, { 51, 0, 7, 10},
            { 15, 0, 8, 10}, { 55, 0, 11, 10}, { 47, 0, 13, 10}, { 35, 0, 19, 10}, { 15, 0, 20, 10}, { 52, 1, 8, 10},
            { 34, 1, 12, 10}, { 5, 1, 13, 10}, { 39, 1, 15, 10}, { 35, 1, 17, 10}, { 3, 1, 18, 10}, { 9, 1, 19, 10},
            { 20, 1, 20, 10}, { 47, 1, 22, 10}, { 42, 0, 8, 12}, { 19, 0, 9, 12}, { 11, 0, 10, 12}, { 17, 0, 11, 12},
            { 8, 0, 12, 12}, { 18, 0, 13, 12}, { 9, 0, 14, 12}, { 26, 0, 15, 12}, { 25, 0, 16, 12}, { 16, 0, 17, 12},
            { 4, 0, 18, 12}, { 42, 0, 20, 12}, { 21, 0, 21, 12}, { 61, 1, 8, 12}, { 60, 1, 10, 12}, { 60, 1, 12, 12},
            { 60, 1, 14, 12}, { 48, 1, 18, 12}, { 10, 1, 19, 12}, { 29, 1, 20, 12}, { 62, 1, 22, 12}, { 60, 0, 18, 14},
            { 51, 0, 1, 14}, { 3, 0, 2, 14}, { 15, 0, 3, 14}, { 40, 1, 2, 14}, { 20, 1, 3, 14}, { 45, 0, 1, 16},
            { 54, 0, 3, 16}, { 37, 1, 1, 16}, { 38, 1, 4, 16}, { 49, 0, 0, 18}, { 14, 0, 1, 18}, { 57, 0, 3, 18},
            { 30, 0, 4, 18}, { 44, 1, 1, 18}, { 61, 0, 0, 20}
        };

        /// <summary>
        /// Loads a texture for each neighbour pattern from 1 to 63. Slot 0 stands for a square with
        /// no disallowed neighbour, which is never drawn. An entry without flip bits loads the
        /// texture named after the pattern itself; a flipped entry loads the one named after its
        /// low six bits.
        /// </summary>
        static MovementBorderRenderer()
        {
            borderElements = new Cydato.TextureElement[64];
            for( int i = 1; i < 64; i++)
            {
                if( (bitsToTE[i] & 192) == 0)
                {
                    borderElements[i] = Armada.imageManager.GetTextureElement( "MBE" + i);
                }
                else
                {
                    borderElements[i] = Armada.imageManager.GetTextureElement( "MBE" + (bitsToTE[i] & 63));
                }
            }
        }

        /// <summary>
        /// Draws every border element in a fixed pattern, for checking the artwork
        /// </summary>
        public static void RenderTestBorders( StarMapViewer sv, Rectangle sr, VisualEffectRenderer renderer)
        {
            SPos first = new SPos( sr.X, sr.Y);
            SPos second = new SPos( sr.X, sr.Y + 1);
            // On an even first row, the second origin starts one column further left, matching the
            // offset of the odd row below it.
            if( Cydato.Utils.IsEven( sr.Y))
            {
                second.X = second.X - 1;
            }

            for( int i = 0; i < testElements.GetLength( 0); i++)
            {
                SPos origin = testElements[ i, 1] == 0 ? first : second;
                RenderElement( testElements[ i, 0], origin.X + testElements[ i, 2], origin.Y + testElements[ i, 3], sv, renderer);
            }
            renderer.Render();
        }

        static void RenderElement( int el, int x, int y, StarMapViewer sv, VisualEffectRenderer renderer)
        {
            // The element fills the screen rectangle of the one square at map position (x, y).
            Rectangle r = new Rectangle( sv.SquareToPoint( new SPos( x, y)), sv.squareSz);
            // te & 63 selects the texture and te & 192 selects the flip: both flip bits give HV, a
            // single bit gives H or V, and no bits leave the element unflipped.
            int te = bitsToTE[ el];
            ColoredTextureElementVE element = new ColoredTextureElementVE( borderElements[ te & 63], r, 0);
            Flips flip = (Flips) (te & 192);
            if( flip == Flips.HV)
            {
                element.Flip( ColoredTextureElementVE.Flips.HV);
            }
            else if( flip == Flips.H)
            {
                element.Flip( ColoredTextureElementVE.Flips.H);
            }
            else if( flip == Flips.V)
            {
                element.Flip( ColoredTextureElementVE.Flips.V);
            }
            renderer.Add( element);
        }

        /// <summary>
        /// Draws a border around the squares that the move mask allows
        /// </summary>
        public static void RenderBorders( StarMapViewer sv, Rectangle sr, VisualEffectRenderer renderer, MoveMask moveMask)
        {
            int mapWidth = sv.sMap.Width;
            int mapHeight = sv.sMap.Height;

            for( int y = sr.Y; y < sr.Bottom; y++)
            {
                int startX = sr.X;
                // An odd row begins one square early when it can, so that the square just left of
                // the rectangle also gets its border drawn.
                if( (y & 1) == 1 && startX > 0)
                {
                    startX--;
                }
                // A row-major index into the mask that advances with x, so every neighbour test is
                // a plain offset of ±1 and ±mapWidth from it.
                int index = y * sv.sMap.Width + startX;
                for( int x = startX; x < sr.Right; x++, index++)
                {
                    if( ! moveMask.Allowed( index))
                    {
                        continue;
                    }

                    // one bit for each neighbour that is not allowed
                    int bits = 0;
                    // Left sets 32 and right sets 4 on every row. A neighbour off the edge of the
                    // map sets no bit, so the map boundary itself gets no border.
                    if( x > 0 && ! moveMask.Allowed( index - 1))
                    {
                        bits |= 32;
                    }
                    if( x < sv.sMap.Width - 1 && ! moveMask.Allowed( index + 1))
                    {
                        bits |= 4;
                    }
                    // Even rows reach their upper and lower neighbours at columns x-1 and x, while
                    // odd rows reach them at x and x+1. Each bit therefore means the same
                    // direction on both kinds of row: 1 upper-left, 2 upper-right, 8 lower-right
                    // and 16 lower-left.
                    if( (y & 1) == 0)
                    {
                        if( y > 0 && ! moveMask.Allowed( index - mapWidth))
                        {
                            bits |= 2;
                        }
                        if( y < mapHeight - 1 && ! moveMask.Allowed( index + mapWidth))
                        {
                            bits |= 8;
                        }
                        if( x > 0)
                        {
                            if( y < mapHeight - 1 && ! moveMask.Allowed( index + mapWidth - 1))
                            {
                                bits |= 16;
                            }
                            if( y > 0 && ! moveMask.Allowed( index - mapWidth - 1))
                            {
                                bits |= 1;
                            }
                        }
                    }
                    else
                    {
                        if( y > 0 && ! moveMask.Allowed( index - mapWidth))
                        {
                            bits |= 1;
                        }
                        if( y < mapHeight - 1 && ! moveMask.Allowed( index + mapWidth))
                        {
                            bits |= 16;
                        }
                        if( x < mapWidth - 1)
                        {
                            if( y > 0 && ! moveMask.Allowed( index - mapWidth + 1))
                            {
                                bits |= 2;
                            }
                            if( y < mapHeight - 1 && ! moveMask.Allowed( index + mapWidth + 1))
                            {
                                bits |= 8;
                            }
                        }
                    }

                    // Example: an allowed square whose left and upper-left neighbours are
                    // disallowed gets 32 | 1 = 33, while a square with only allowed neighbours
                    // gets 0 and is skipped.
                    if( bits != 0)
                    {
                        RenderElement( bits, x, y, sv, renderer);
                    }
                }
            }
            // Draws in one call the batch queued by RenderElement once every row has been
            // processed.
            renderer.Render();
        }
    }
}
