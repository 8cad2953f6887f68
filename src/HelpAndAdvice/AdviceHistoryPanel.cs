/*
 * A dialog that lists advice in one of two views: the recent history, newest first, or a contents
 * tree of all advice items and tips grouped under big headings and categories. Clicking an entry
 * shows its full text in the item text panel. The constructor builds the controls before filling
 * the list, since both fill methods assign to listPanel. Switching views replaces
 * listPanel.ItemList outright, clears the text panel and changes the title that OnPaint draws.
 * Category is an expandable header that follows its expander button. AdviceListItem wraps either
 * an AdviceItem or a TipOfTheDay.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Cydato;
using Cydato.Forms;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using Armada2526.CoreGame;
namespace Armada2526.HelpAndAdvice
{
    class AdviceHistoryPanel : DescriptorDialog
    {
        ImageButton closeButton, resetButton, recentAdviceButton, contentsButton;
        DescriptorScrollPanel listPanel;
        ScrollableTextPanel itemArea;
        String title;
        public AdviceHistoryPanel()
            : base("AdviceHistoryPanel")
        {
            CreateControls();
            FillWithRecentAdvice();
        }
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Recentres on the parent each time the dialog is activated, not only when it is first
            // shown.
            CenterToParent();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            CommonUI.TextStyle style = Descriptor.GetTextStyle("TitleStyle");
            Rectangle title = Descriptor.GetArea("TitleArea");
            // The local rectangle named title hides the field, so this.title is needed here to
            // draw the title text.
            e.Graphics.DrawString(this.title, style.font, style.brush, title, centredFormat);
        }
        private void CreateControls()
        {
            closeButton = Descriptor.CreateButton("CloseButton");
            closeButton.Location = Descriptor.GetPoint("CloseButtonPos");
            // With DialogResult set, clicking the close button closes the dialog when it is shown
            // modally, without a click handler.
            closeButton.DialogResult = DialogResult.OK;
            closeButton.ToolTipText = StringDB.LOC[194];
            Controls.Add(closeButton);
            resetButton = Descriptor.CreateButton("ResetButton");
            resetButton.Location = Descriptor.GetPoint("ResetButtonPos");
            resetButton.ToolTipText = StringDB.LOC[195];
            resetButton.Click += new EventHandler(resetButton_Click);
            Controls.Add(resetButton);
            recentAdviceButton = Descriptor.CreateButton("RecentAdviceButton");
            recentAdviceButton.Location = Descriptor.GetPoint("RecentAdviceButtonPos");
            recentAdviceButton.ToolTipText = StringDB.LOC[196];
            recentAdviceButton.Click += new EventHandler(recentAdviceButton_Click);
            Controls.Add(recentAdviceButton);
            contentsButton = Descriptor.CreateButton("AdviceContentsButton");
            contentsButton.Location = Descriptor.GetPoint("AdviceContentsButtonPos");
            contentsButton.ToolTipText = StringDB.LOC[197];
            contentsButton.Click += new EventHandler(contentsButton_Click);
            Controls.Add(contentsButton);
            listPanel = new DescriptorScrollPanel("AdviceHistoryPanel\\ListPanel");
            listPanel.Location = Descriptor.GetPoint("ListPanelPos");
            listPanel.ScrollBarSeparation = Descriptor.GetValue("ListPanelScrollMargin");
            Controls.Add(listPanel);
            listPanel.MouseClick += new MouseEventHandler(listPanel_MouseClick);
            itemArea = new ScrollableTextPanel("AdviceHistoryPanel\\ItemPanel");
            itemArea.Location = Descriptor.GetPoint("ItemPanelPos");
            Controls.Add(itemArea);
        }
        void resetButton_Click(Object sender, EventArgs e)
        {
            Advisor.ResetAdvice();
            // Reset disables itself after one use, and nothing in this dialog enables it again.
            resetButton.Enabled = false;
        }
        void contentsButton_Click(Object sender, EventArgs e)
        {
            FillWithAllAdvice();
            // The text for the old selection no longer matches the new list, so the text panel is
            // cleared.
            itemArea.SetText("");
            contentsButton.Selected = true;
            recentAdviceButton.Selected = false;
            this.Invalidate();
        }
        void recentAdviceButton_Click(Object sender, EventArgs e)
        {
            FillWithRecentAdvice();
            itemArea.SetText("");
            contentsButton.Selected = false;
            recentAdviceButton.Selected = true;
            this.Invalidate();
        }
        /// <summary>
        /// A click on empty space, or on a Category header (which is not an AdviceListItem), clears
        /// the text panel.
        /// </summary>
        void listPanel_MouseClick(Object sender, MouseEventArgs e)
        {
            AdviceListItem ali = listPanel.ItemUnderMouse as AdviceListItem;
            if (ali != null)
                itemArea.SetText(ali.GetText());
            else
                itemArea.SetText("");
            itemArea.Invalidate();
        }
        class Category : ListViewerPanel.BaseExpandingContainer
        {
            public string Title;
            PanelDescriptor descriptor;
            ExpanderButton xb;
            string localizedName;
            /// <summary>
            /// Title keeps the raw name, which FindOrCreateCategory matches on; localizedName is
            /// what gets drawn, and it falls back to the raw name when no global string exists.
            /// </summary>
            public Category(string s, PanelDescriptor pd, ListViewerPanel parent)
                : base(parent)
            {
                Title = s;
                localizedName = StringDB.GetGlobal(Title);
                if (localizedName == null)
                    localizedName = s;
                descriptor = pd;
                xb = pd.CreateExpanderButton("ExpanderButton");
                xb.Expanded = false;
                xb.ValueChanged += new EventHandler(xb_Click);
                HeaderControls.Add(xb);
            }
            protected override int HeaderHeight
            {
                // The header height follows its descriptor, so big headings and subcategory
                // headings can have different heights.
                get { return descriptor.Size.Height; }
            }
            protected override void PaintHeader(Graphics g, Rectangle r)
            {
                descriptor.DrawBackground(g, r);
                CommonUI.TextStyle ts = descriptor.GetTextStyle("TextStyle");
                Point p = descriptor.GetPoint("TextPos");
                p.Offset(r.Location);
                g.DrawString(localizedName, ts.font, ts.brush, p);
            }
            public override void PositionControls(Rectangle r)
            {
                Point p = descriptor.GetPoint("ExpanderButtonPos");
                p.Offset(r.Location);
                xb.Location = p;
                base.PositionControls(r);
            }
            void xb_Click(Object sender, EventArgs e)
            {
                // Keeps the container's expansion in step with the button, which starts collapsed.
                Expanded = xb.Expanded;
            }
        }
        /// <summary>
        /// Each constructor sets either Item or Tip, never both. GetText and Paint use Item when it
        /// is set and fall back to Tip otherwise.
        /// </summary>
        private class AdviceListItem : ISelectableListItem, IMouseableListItem, IViewableListItem
        {
            public AdviceItem Item;
            public SPos? Pos;
            TipOfTheDay Tip;
            PanelDescriptor descriptor;
            public AdviceListItem(AdviceItem item, PanelDescriptor pd)
            {
                Item = item;
                descriptor = pd;
                Pos = null;
            }
            public AdviceListItem(AdviceItem item, PanelDescriptor pd, SPos? pos)
            {
                Item = item;
                descriptor = pd;
                Pos = pos;
            }
            public AdviceListItem(TipOfTheDay tip, PanelDescriptor pd)
            {
                Tip = tip;
                descriptor = pd;
                Pos = null;
            }
            public string GetText()
            {
                string s;
                if (Item != null)
                {
                    // Gives the bold title, a blank line and the body; history entries with a
                    // position also get three newlines and a bold position description.
                    s = "<B>" + Item.Title + "</B>\n\n" + Item.Text;
                    if (Pos != null)
                        s += "\n\n\n<B>" + Advisor.PositionDescription(Pos.Value) + "</B>";
                }
                else
                    s = "<B>" + Tip.Title + "</B>\n\n" + Tip.Text;
                return s;
            }
            public int Height { get { return descriptor.Size.Height; } }
            /// <summary>
            /// Returns no child controls, so PositionControls has nothing to lay out.
            /// </summary>
            public IEnumerable<Control> Controls { get { return null; } }
            public void PositionControls(Rectangle r)
            {
            }
            public void Paint(Graphics g, Rectangle r)
            {
                // The highlight is filled before the title is drawn, so the text stays on top of
                // it.
                if (Highlight)
                {
                    SolidBrush brush = descriptor.GetColor("HighlightColor").brush;
                    g.FillRectangle(brush, r);
                }
                CommonUI.TextStyle ts;
                if (Selected)
                    ts = descriptor.GetTextStyle("SelectedStyle");
                else
                    ts = descriptor.GetTextStyle("TextStyle");
                Point offset = descriptor.GetPoint("TextPos");
                offset.Offset(r.Location);
                string title = (Item == null) ? Tip.Title : Item.Title;
                g.DrawString(title, ts.font, ts.brush, offset);
            }
            public bool Selected { get; set; }
            public bool Highlight { get; set; }
        }
        /// <summary>
        /// Builds three groups of categories. Tutorial-only items go into tutorialCategories. Other
        /// items in the Campaign area, and all campaign tips, go into battleCategories. Remaining
        /// items and all battle tips go into campaignCategories. The groups then go under headings
        /// LOC[199], LOC[200] and LOC[201] in that order. Items with ShowInHistory false are
        /// skipped.
        /// </summary>
        private void FillWithAllAdvice()
        {
            title = StringDB.LOC[198];
            List<IViewableListItem> items = new List<IViewableListItem>();
            List<Category> battleCategories = new List<Category>();
            List<Category> campaignCategories = new List<Category>();
            List<Category> tutorialCategories = new List<Category>();
            PanelDescriptor categoryPD = PanelDescriptor.GetDescriptor("AdviceHistoryPanel\\ListHeader");
            PanelDescriptor bigCategoryPD = PanelDescriptor.GetDescriptor("AdviceHistoryPanel\\BigHeader");
            PanelDescriptor itemPD = PanelDescriptor.GetDescriptor("AdviceHistoryPanel\\ContentsListItem");
            foreach (AdviceItem item in Advisor.AdviceItems.Values)
            {
                if (!item.ShowInHistory)
                    continue;
                Category c;
                if (item.TutorialOnly)
                    c = FindOrCreateCategory(tutorialCategories, item.Category, categoryPD);
                else if (item.Area == AdviceArea.Campaign)
                    c = FindOrCreateCategory(battleCategories, item.Category, categoryPD);
                else
                    c = FindOrCreateCategory(campaignCategories, item.Category, categoryPD);
                AdviceListItem ali = new AdviceListItem(item, itemPD);
                c.Add(ali);
            }
            foreach (TipOfTheDay tip in TipOfTheDay.BattleTips)
            {
                Category c = FindOrCreateCategory(campaignCategories, tip.Category, categoryPD);
                AdviceListItem ali = new AdviceListItem(tip, itemPD);
                ali = new AdviceListItem(tip, itemPD);
                c.Add(ali);
            }
            foreach (TipOfTheDay tip in TipOfTheDay.CampaignTips)
            {
                Category c = FindOrCreateCategory(battleCategories, tip.Category, categoryPD);
                AdviceListItem ali = new AdviceListItem(tip, itemPD);
                ali = new AdviceListItem(tip, itemPD);
                c.Add(ali);
            }
            // The tutorial heading is added only during a tutorial; outside one, the tutorial-only
            // items are grouped but never shown.
            if (Game.IsTutorial)
            {
                Category tutorialCat = new Category(StringDB.LOC[199], bigCategoryPD, listPanel);
                foreach (Category cat in tutorialCategories)
                {
                    tutorialCat.Add(cat);
                    cat.Container = tutorialCat;
                }
                items.Add(tutorialCat);
            }
            Category battleCat = new Category(StringDB.LOC[200], bigCategoryPD, listPanel);
            foreach (Category cat in battleCategories)
            {
                battleCat.Add(cat);
                cat.Container = battleCat;
            }
            items.Add(battleCat);
            Category campaigCat = new Category(StringDB.LOC[201], bigCategoryPD, listPanel);
            foreach (Category cat in campaignCategories)
            {
                campaigCat.Add(cat);
                cat.Container = campaigCat;
            }
            items.Add(campaigCat);
            listPanel.ItemList = items;
        }
        /// <summary>
        /// Finds a category by its raw name with a linear search, so categories keep the order in
        /// which they were first seen. A missing category is created and added to the list.
        /// </summary>
        Category FindOrCreateCategory(List<Category> categories, String name, PanelDescriptor hpd)
        {
            Category c = categories.Find(x => x.Title == name);
            if (c == null)
            {
                c = new Category(name, hpd, listPanel);
                categories.Add(c);
            }
            return c;
        }
        private void FillWithRecentAdvice()
        {
            title = StringDB.LOC[202];
            List<IViewableListItem> items = new List<IViewableListItem>();
            PanelDescriptor itemPD = PanelDescriptor.GetDescriptor("AdviceHistoryPanel\\RecentListItem");
            // Walks the history backwards so the newest entry comes first; for example, a history
            // of three entries gives indices 2, 1, 0. An empty history gives an empty list.
            for (int i = Advisor.AdviceHistory.Count - 1; i >= 0; i--)
            {
                Advisor.AdviceHistoryItem ahi = Advisor.AdviceHistory[i];
                AdviceListItem ali = new AdviceListItem(ahi.Item, itemPD, ahi.Pos);
                items.Add(ali);
            }
            listPanel.ItemList = items;
        }
    }
}
