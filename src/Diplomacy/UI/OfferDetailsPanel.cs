/*
 * A scrolling list of offer items that highlights the item under the mouse and hands tooltip
 * requests to that item. Moving the mouse always unhighlights the item it leaves. It highlights
 * the new item only while EnableHighlighting is true. Turning highlighting off clears every
 * highlight at once.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Armada2526.Diplomacy;
using Cydato.Forms;
using Armada2526.CoreGame;

namespace Armada2526.Diplomacy.UI
{
	class OfferDetailsPanel : SharedUI.DescriptorScrollPanel, SharedUI.ISubControlToolTip, SharedUI.IAutoToolTip
	{
        private bool _enableHighlighting = true;

        public OfferDetailsPanel()
            : base("NegotiationDialog\\OfferPanel\\DetailsPanel")
        {
        }
        public bool EnableHighlighting
        {
            get { return _enableHighlighting; }
            // Turning highlighting off unhighlights every OfferItemInstance but does not repaint.
            // Turning it on highlights nothing until the mouse next moves onto an item.
            set
            {
                _enableHighlighting = value;
                if(!value)
                {
                    foreach(IViewableListItem item in this.ItemList)
                    {
                        if(item is OfferItemInstance)
                        {
                            OfferItemInstance oii = item as OfferItemInstance;
                            oii.Highlighted = false;
                        }
                    }
                }
            }
        }
        protected override void OnMouseItemChanged(IViewableListItem newItem, IViewableListItem oldItem)
        {
            base.OnMouseItemChanged(newItem, oldItem);
            bool doRefresh = false;
			if(oldItem is OfferItemInstance)
			{
				OfferItemInstance oii = oldItem as OfferItemInstance;
				oii.Highlighted = false;
                doRefresh = true;
			}
			if(newItem is OfferItemInstance && EnableHighlighting)
			{
                OfferItemInstance oii = newItem as OfferItemInstance;
                oii.Highlighted = true;
                doRefresh = true;
            }
            // Repaints only when an offer item's highlight changed, so moving between other kinds
            // of item causes no refresh.
            if (doRefresh)
                this.Refresh();
        }

        #region ISubControlToolTip Members

        /// <summary>
        /// The tooltip comes from the item under the mouse when that item implements IAutoToolTip;
        /// otherwise the result is null. The point argument is not used.
        /// </summary>
        SharedUI.IAutoToolTip SharedUI.ISubControlToolTip.GetSubArea(Point p)
        {
            SharedUI.IAutoToolTip ret = this.ItemUnderMouse as SharedUI.IAutoToolTip;
            return ret;
        }
        string SharedUI.IAutoToolTip.ToolTipText
        {
            get
            {
                // The panel itself supplies no text, and the setter ignores any value.
                return null;
            }
            set
            {
                // (parent doesn't need to provide a tool tip)
            }
        }
        #endregion
    }
}
