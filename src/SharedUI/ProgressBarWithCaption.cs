/*
 * Declares the handler signature for progress bar ticks, which pass a float amount.
 */
namespace Armada2526.SharedUI
{
    using System.Windows.Forms;

    delegate void ProgressBarTickHandler(float num);
}
