/*
 * Lays out a vertical scroll bar: the five regions are stacked top to bottom across the full
 * width, the shaft is the height left after the two arrows, and a subclass supplies arrow length,
 * minimum thumb length and preferred width.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Cydato.Forms
{
    public abstract class CustomVScrollBar : CustomScrollBar
    {
        public CustomVScrollBar()
        {
        }

        protected override Orientation Orientation { get { return Orientation.Vertical; } }
        /// <summary>
        /// Example: Height 300 with 20-pixel arrows gives a 260-pixel shaft.
        /// </summary>
        protected override int ShaftLength { get { return this.Height - 2 * this.EndArrowLength; } }

        /// <summary>
        /// Smallest size that fits both arrows and a minimum thumb, at the subclass's preferred
        /// width.
        /// </summary>
        protected Size PreferredSize
        {
            get
            {
                Size ps = new Size(this.PreferredWidth, 2 * this.EndArrowLength + this.MinThumbLength);
                return ps;
            }
        }

        /// <summary>
        /// Stacks the regions from top to bottom, and the increasing shaft takes whatever height
        /// remains. Example: Height 300, arrows 20, thumb at offset 50 with size 30 gives 0-20,
        /// 20-70, 70-100, 100-280 and 280-300.
        /// </summary>
        protected override void SetRegions()
        {
            int arrowLength = this.EndArrowLength;
            int startThumbPos = this.ThumbPositionInPixels();
            int thumbSize = this.ThumbSizeInPixels();

            int start = 0;
            DecArrowRectangle = new Rectangle(0, start, this.Width, arrowLength);
            start += arrowLength;

            DecShaftRectangle = new Rectangle(0, start, this.Width, startThumbPos);
            start += startThumbPos;

            ThumbRectangle = new Rectangle(0, start, this.Width , thumbSize);
            start += thumbSize;

            // Height left after the thumb, less the bottom arrow.
            int decShaftHeight = this.Height - arrowLength - start;
            IncShaftRectangle = new Rectangle(0, start, this.Width, decShaftHeight);
            start += decShaftHeight;

            IncArrowRectangle = new Rectangle(0, start, this.Width, arrowLength);
        }

        protected abstract int PreferredWidth { get; }
    }
}
