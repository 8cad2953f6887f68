/*
 * Declares the item contracts for a custom list view. Every item reports its height and child
 * controls, and positions and paints itself in a rectangle it is given. Mouseable items add
 * highlighting and selectable items add selection. Container items hold nested items, know their
 * own container, and can find the item at a point.
 */
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Cydato.Forms
{
    public interface IViewableListItem
    {
        int Height { get;}
        IEnumerable<Control> Controls { get; }
        void PositionControls(Rectangle r);
        void Paint(Graphics g, Rectangle r);
    }

    public interface ISelectableListItem : IMouseableListItem, IViewableListItem
    {
        bool Selected { get; set; }
    }

    public interface IMouseableListItem : IViewableListItem
    {
        bool Highlight { get; set; }
    }


    public interface IContainerListItem : IViewableListItem
    {
        void Add(IViewableListItem item);
        void Clear();
        void ShowHideControls(bool show);

        IContainerListItem Container { get; set; }
        int Count { get; }

        IViewableListItem GetItemAtPos(Point p);
        bool Contains(IViewableListItem it);
    }
}
