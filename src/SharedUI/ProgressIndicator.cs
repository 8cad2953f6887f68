using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Armada2526.SharedUI
{
    class ProgressIndicator : DescriptorPanel
    {
        private Boolean disposed;
        private ProgressBarTickHandler progressHandler;

        /// <summary>
        /// Initializes the progress indicator.
        /// </summary>
        /// <param name="descriptorName">The descriptor to use when drawing this control.</param>
        public ProgressIndicator(string descriptorName)
            : base(descriptorName)
        {
            progressHandler = new ProgressBarTickHandler(HandleProgress);
            // The handler is kept in a field so Dispose can remove this same delegate from the
            // form's static-lifetime event. Without that removal the form would keep disposed
            // controls alive.
            Armada.Form.ProgressBarTick += progressHandler;

            MaxValue = 100.0f;
        }

        /// <summary>
        /// Frees up external resources
        /// </summary>
        /// <param name="disposing">Whether the control is being disposed from an explicit call (true) instead of garbage collector invocation (false).</param>
        protected override void Dispose(bool disposing)
        {
            // This guard keeps the unsubscribe and base disposal from running more than once.
            if (disposed)
                return;

            // Remove the progress bar tick handler from the main form.
            Armada.Form.ProgressBarTick -= progressHandler;

            disposed = true;

            base.Dispose(disposing);
        }

        /// <summary>
        /// The current progress.
        /// </summary>
        public float Progress { get; protected set; }

        /// <summary>
        /// The maximum value that indicates completion.
        /// </summary>
        public float MaxValue { get; set; }

        // This clears the progress indicator.
        public void Clear()
        {
            SetProgress(0.0f);
        }

        // This sets it to finished.
        public void SetToFinished()
        {
            SetProgress(MaxValue);
        }

        // This sets the current progress of the indicator.
        public void SetProgress(float value)
        {
            Progress = value;

            // Progress is capped at MaxValue but never floored, so a negative value is stored as
            // given.
            if (Progress > MaxValue)
                Progress = MaxValue;

            Refresh();
        }

        // This handles the case when the game form advances the progress bar (usually during load)
        private void HandleProgress(float amount)
        {
            Progress += amount;

            if (Progress > MaxValue)
                Progress = MaxValue;

            Refresh();
        }
    }

    class GradientProgressBar : ProgressIndicator
    {
        private Brush gradientBrush;

        /// <summary>
        /// Initializes the gradient progress bar.
        /// </summary>
        /// <param name="descriptorName">The descriptor to use when drawing this control.</param>
        public GradientProgressBar(string descriptorName)
            : base(descriptorName)
        {
            // Extract the color descriptors for the gradient, AFTER having initialized the descriptor in the base class.
            Color startColor = Descriptor.GetColor("StartColor").color;
            Color endColor = Descriptor.GetColor("EndColor").color;

            // Switch the rectangle over to an origin at 0,0, because the gradient routines seem to only work that way.
            Rectangle gradientRect = Descriptor.GetArea("GradientBarArea");
            gradientRect.X = 0;
            gradientRect.Y = 0;

            // Create the gradient brush.
            gradientBrush = new LinearGradientBrush(gradientRect, startColor, endColor, (float)(Math.PI / 2));
        }

        /// <summary>
        /// Draws the control
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Rectangle rect = Descriptor.GetArea("GradientBarArea");
            // MaxValue of zero gives a non-finite width here.
            float barWidth = ((float)rect.Width * Progress / MaxValue);

            // Draw the gradient from the middle to the end (right now).
            rect.Width = (int)barWidth;
            e.Graphics.FillRectangle(gradientBrush, rect);
        }
    }
    class ScrollBarDescriptor
    {
        public string Name;
        public string BaseName;
        public int ThumbOverlap;

        public ScrollBarDescriptor(string name, string elementBase, int overlap)
        {
            Name = name;
            BaseName = elementBase;
            ThumbOverlap = overlap;
        }
    }
}
