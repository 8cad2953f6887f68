/*
 * A scrolling list panel whose size, background, region and scroll bar all come from a named panel
 * descriptor. Tooltips are resolved by hit testing: the item under the mouse can hand back its own
 * sub-area or tooltip source, or the panel itself is used.
 */
using System.Windows.Forms;
using System.Drawing;
using Cydato.Forms;
namespace Armada2526.SharedUI
{
	/// <summary>
	/// Combines a PanelDescriptor with a Listview
	/// </summary>
	class DescriptorScrollPanel : ListViewerPanel, ISubControlToolTip, IAutoToolTip
	{
		/// <summary>
		/// The scroll bar is made by the same descriptor, so the panel and its bar share one look.
		/// </summary>
		public DescriptorScrollPanel(string descriptorName) : this(descriptorName, PanelDescriptor.GetDescriptor(descriptorName).CreateVScrollBar())
		{}
		
		public DescriptorScrollPanel(string descriptorName, CustomVScrollBar sb) : base(sb)
		{
			this.BorderStyle = BorderStyle.None;
			DescriptorName = descriptorName;
			Descriptor = PanelDescriptor.GetDescriptor(DescriptorName);
			PanelDescriptor pd = Descriptor;
			pd.LoadGraphics();
			BackColor = pd.Background;
			Size = pd.Size;
			// The descriptor sets the region, so the panel's shape can differ from its plain
			// rectangle.
			pd.SetRegion(this);
			this.Tag = pd.Name;
		}
		
		public string DescriptorName
		{get; private set;}
		
		protected PanelDescriptor Descriptor
		{get; private set;}

		protected override void OnPaint(PaintEventArgs e)
		{
			// The background is drawn before the base paint, so the list items are painted on top
			// of it.
			Descriptor.DrawBackground(e.Graphics);
			base.OnPaint(e);
		}
		
		protected static StringFormat centredFormat;
		static DescriptorScrollPanel()
		{
			centredFormat = new StringFormat();
			centredFormat.Alignment = StringAlignment.Center;
			centredFormat.LineAlignment = StringAlignment.Center;
		}
		
		#region ISubControlToolTip Members

		/// <summary>
		/// p is in panel coordinates. It is shifted into the hovered item's own coordinates before
		/// it is passed on. Items without sub-areas are used whole if they supply a tooltip, and
		/// otherwise the panel's own tooltip is used.
		/// </summary>
		public IAutoToolTip GetSubArea(Point p)
		{
			
			IViewableListItem i = ItemUnderMouse;
			if(i is ISubControlToolTip)
			{
				//Offset to the item and delegate to the subcomponent.
				Point itemLeftTop = this.GetItemPostion(ItemUnderMouse);
			    Point pFractionalPosition2 = new Point(p.X - itemLeftTop.X, p.Y - itemLeftTop.Y);
                ISubControlToolTip subA = (i as ISubControlToolTip);
                return subA.GetSubArea(pFractionalPosition2);
			}
			else
			{
				if(i is IAutoToolTip) return i as IAutoToolTip;
				return this;
			}
		} 

		#endregion

        #region IAutoToolTip Members

		/// <summary>
		/// Virtual so that derived panels can build the text on demand, as the production panel
		/// does from the icon under the cursor.
		/// </summary>
		public virtual string ToolTipText
		{
			get;
			set;
		}

        #endregion

	}
}
