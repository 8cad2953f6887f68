using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Armada2526.SharedUI;
using Cydato.Forms;

namespace Armada2526.CampaignUI
{
    /// <summary>
    /// An expandable heading with a title and an amount (a total, say), holding line items and
    /// other headings below it. The expander button opens and closes it.
    /// </summary>
    class DetailsHeading : ListViewerPanel.BaseExpandingContainer
    {
        PanelDescriptor descriptor;
        ExpanderButton xb;
        string title;
        bool signed;

        public DetailsHeading(ListViewerPanel parent, PanelDescriptor pd, string title)
            : this(parent, pd, title, false)
        {
        }

        /// <summary>
        /// A signed heading shows a plus sign before positive amounts.
        /// </summary>
        public DetailsHeading(ListViewerPanel parent, PanelDescriptor pd, string title, bool signed)
            : base(parent)
        {
            descriptor = pd;
            this.title = title;
            this.signed = signed;
            FormatString = "{0:F0}";
            xb = pd.CreateExpanderButton("ExpanderButton");
            xb.Expanded = false;
            xb.ValueChanged += new EventHandler(xb_ValueChanged);
            HeaderControls.Add(xb);
        }

        public float Amount { get; set; }

        /// <summary>
        /// Format of the amount; an empty string shows no amount.
        /// </summary>
        public string FormatString { get; set; }

        protected override int HeaderHeight
        {
            get { return descriptor.Size.Height; }
        }

        protected override void PaintHeader(Graphics g, Rectangle r)
        {
            descriptor.DrawBackground(g, r);
            CommonUI.TextStyle ts = descriptor.GetTextStyle("TextStyle");
            Point p = descriptor.GetPoint("TextPos");
            p.Offset(r.Location);
            g.DrawString(title, ts.font, ts.brush, p);

            Point ap = descriptor.GetPoint("AmountPos");
            ap.Offset(r.Location);
            g.DrawString(DetailLineItem.FormatAmount(FormatString, Amount, signed), ts.font, ts.brush, ap, DetailLineItem.rightFormat);
        }

        public override void PositionControls(Rectangle r)
        {
            Point p = descriptor.GetPoint("ExpanderButtonPos");
            p.Offset(r.Location);
            xb.Location = p;
            base.PositionControls(r);
        }

        void xb_ValueChanged(object sender, EventArgs e)
        {
            Expanded = xb.Expanded;
        }
    }

    /// <summary>
    /// One line under a DetailsHeading: a name and an amount.
    /// </summary>
    class DetailLineItem : IViewableListItem
    {
        internal static StringFormat rightFormat;
        static DetailLineItem()
        {
            rightFormat = new StringFormat();
            rightFormat.Alignment = StringAlignment.Far;
        }

        PanelDescriptor descriptor;
        string name;
        float amount;
        bool signed;

        public DetailLineItem(PanelDescriptor pd, string name, float amount)
            : this(pd, name, amount, false)
        {
        }

        /// <summary>
        /// A signed line shows a plus sign before positive amounts.
        /// </summary>
        public DetailLineItem(PanelDescriptor pd, string name, float amount, bool signed)
        {
            descriptor = pd;
            this.name = name;
            this.amount = amount;
            this.signed = signed;
            FormatString = "{0:F0}";
        }

        public string FormatString { get; set; }

        /// <summary>
        /// The amount in the given format, with "+" before a positive signed amount; an empty
        /// format gives an empty string.
        /// </summary>
        internal static string FormatAmount(string format, float value, bool signed)
        {
            if (string.IsNullOrEmpty(format))
                return "";
            string s = string.Format(format, value);
            if (signed && value > 0)
                s = "+" + s;
            return s;
        }

        #region IViewableListItem Members

        public int Height
        {
            get { return descriptor.Size.Height; }
        }

        public IEnumerable<Control> Controls
        {
            get { return null; }
        }

        public void PositionControls(Rectangle r)
        {
        }

        public void Paint(Graphics g, Rectangle r)
        {
            CommonUI.TextStyle ts = descriptor.GetTextStyle("TextStyle");
            Point p = descriptor.GetPoint("TextPos");
            p.Offset(r.Location);
            g.DrawString(name, ts.font, ts.brush, p);

            Point ap = descriptor.GetPoint("AmountPos");
            ap.Offset(r.Location);
            g.DrawString(FormatAmount(FormatString, amount, signed), ts.font, ts.brush, ap, rightFormat);
        }

        #endregion
    }
}
