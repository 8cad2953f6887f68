/*
 * Declares tooltip contracts: controls with settable tooltip text, and controls that map a point
 * to a sub-area with its own tooltip.
 */
namespace Armada2526.SharedUI
{
    using System.Windows.Forms;
    using System.Drawing;

    public interface IAutoToolTip
    {
        string ToolTipText { get; set; }
    }

    public interface ISubControlToolTip : IAutoToolTip
    {
        IAutoToolTip GetSubArea(Point p);
    }
}
