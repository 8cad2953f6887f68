namespace Cydato.Forms
{
    using System.Windows.Forms;

    /// <summary>
    /// Panel for screens that need to be drawn without flickering
    /// </summary>
    internal class BufferedPanel : Panel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BufferedPanel"/> class.
        /// </summary>
        public BufferedPanel()
        {
            // Both styles together send all painting through WM_PAINT into a back buffer, which
            // stops the flicker caused by a separate background erase.
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);

            // Update styles from above
            this.UpdateStyles();
        }
    }
}
