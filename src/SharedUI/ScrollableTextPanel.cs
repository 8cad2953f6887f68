/*
 * Shows text in a scrolling panel as a list of wrapped lines. Every line is drawn through one
 * shared tagged-text renderer that uses the descriptor's normal style and, when defined, its bold
 * style.
 */
using System;
using System.Collections.Generic;
using Cydato;
using Cydato.Forms;

namespace Armada2526.SharedUI
{
    class ScrollableTextPanel : DescriptorScrollPanel
    {
        int textWidth;

        public ScrollableTextPanel(string descriptorName)
            : base(descriptorName)
        {
            // The default wrap width comes from the descriptor's TextWidth value.
            textWidth = Descriptor.GetValue("TextWidth");
        }

        public void SetText(string s, int width)
        {
            List<IViewableListItem> stringList = new List<IViewableListItem>();

            CommonUI.TextStyle normal = Descriptor.GetTextStyle("TextStyle");
            CommonUI.TextStyle bold = Descriptor.GetTextStyle("BoldStyle");
            TaggedTextRenderer ttr = new TaggedTextRenderer(normal.font, normal.color);
            if (bold != null)
            {
                ttr.BoldFont = bold.font;
                ttr.BoldColor = bold.color;
            }

            s = TaggedTextRenderer.WrapString(s, width);

            // Empty entries are removed, so blank lines in the text do not appear as empty rows.
            string[] splits = s.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            foreach (string ss in splits)
            {
                stringList.Add(new Cydato.Forms.ListViewerPanel.TaggedTextItem(ss, ttr));
            }

            // Each call replaces the whole item list.
            this.ItemList = stringList;
        }
        public void SetText(string s)
        {
            this.SetText(s, textWidth);
        }
    }
}
