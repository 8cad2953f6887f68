using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Armada2526.SharedUI
{
	/// <summary>
	/// A descriptor panel holding tab pages, one shown at a time, with a row of tab buttons that
	/// pick the page. The tabs start at the descriptor point "TabPos" and follow each other
	/// left to right; pages are placed at "PagePos".
	/// </summary>
	class DescriptorTabControl : DescriptorPanel
	{
		List<ArmadaTabPage> pages = new List<ArmadaTabPage>();
		List<ImageButton> tabs = new List<ImageButton>();
		int currentIndex = -1;
		ArmadaTabPage currentPage;

		public DescriptorTabControl(string descriptorName)
			: base(descriptorName)
		{
		}

		/// <summary>
		/// The page shown (or last shown); this control itself while no page was ever added.
		/// </summary>
		public Control CurrentPage
		{
			get
			{
				if (currentPage == null)
					return this;
				return currentPage;
			}
		}

		/// <summary>
		/// Takes the old pages and tabs off the panel, ready for numPages new ones. Other
		/// controls (a close button, say) stay.
		/// </summary>
		protected void InitPages(int numPages)
		{
			SuspendLayout();
			foreach (ArmadaTabPage page in pages)
			{
				Controls.Remove(page);
			}
			foreach (ImageButton tab in tabs)
			{
				tab.Click -= new EventHandler(tab_Click);
				Controls.Remove(tab);
			}
			pages = new List<ArmadaTabPage>(numPages);
			tabs = new List<ImageButton>(numPages);
			currentIndex = -1;
			ResumeLayout();
		}

		/// <summary>
		/// Adds a page with its tab button after the others. The first page added is shown.
		/// </summary>
		protected void AddPage(ArmadaTabPage page, ImageButton tab)
		{
			Point p = Descriptor.GetPoint("TabPos");
			if (tabs.Count > 0)
			{
				ImageButton last = tabs[tabs.Count - 1];
				p = new Point(last.Right, last.Top);
			}
			tab.Location = p;
			tab.Selected = false;
			tab.Click += new EventHandler(tab_Click);
			pages.Add(page);
			tabs.Add(tab);

			page.Location = Descriptor.GetPoint("PagePos");
			Controls.Add(tab);

			if (pages.Count == 1)
				SelectPage(0);
		}

		/// <summary>
		/// Shows the page at index, and marks it and its tab selected; the page shown before is
		/// taken off and unselected.
		/// </summary>
		protected void SelectPage(int index)
		{
			if (index < 0 || index >= pages.Count)
				return;

			SuspendLayout();
			if (currentPage != null && currentPage != pages[index])
			{
				currentPage.Selected = false;
				Controls.Remove(currentPage);
			}
			for (int i = 0; i < tabs.Count; i++)
				tabs[i].Selected = (i == index);

			currentIndex = index;
			currentPage = pages[index];
			if (!Controls.Contains(currentPage))
				Controls.Add(currentPage);
			ResumeLayout();
			currentPage.Selected = true;
			Invalidate();
		}

		/// <summary>
		/// Marks the current page unselected (so selecting it again refreshes it); it stays the
		/// current page.
		/// </summary>
		protected void Unselect()
		{
			if (currentPage != null)
				currentPage.Selected = false;
		}

		void tab_Click(object sender, EventArgs e)
		{
			int index = tabs.IndexOf(sender as ImageButton);
			if (index != -1)
				SelectPage(index);
		}
	}
}
