using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Armada2526.SharedUI;
using Cydato.Forms;
using Xunit;

namespace Armada2526.Tests
{
	/// <summary>
	/// A list control built the way the game's panels build one (a ListViewerPanel over an ArmadaVScrollBar, filled
	/// with text lines), clicked the way the player clicks it; the MouseClick handler reads ItemUnderMouse as the
	/// game's panels do to pick the selected line.
	/// </summary>
	public class ListControlTests
	{
		static ListViewerPanel MakeList(int lines, out List<IViewableListItem> items)
		{
			TestGame.EnsureStarted();
			ListViewerPanel panel = new ListViewerPanel(new ArmadaVScrollBar());
			panel.Size = new Size(200, 100);
			items = new List<IViewableListItem>();
			for (int i = 0; i < lines; i++)
			{
				items.Add(new ListViewerPanel.StringItem("Line " + i, CommonUI.PanelBrightTxt.font, CommonUI.PanelBrightTxt.color));
			}
			panel.ItemList = items;
			return panel;
		}

		/// <summary>
		/// Sends a left click at a point of the panel and returns what its MouseClick handler finds under the mouse.
		/// </summary>
		static IViewableListItem Click(ListViewerPanel panel, int x, int y)
		{
			IViewableListItem selected = null;
			MouseEventHandler handler = delegate { selected = panel.ItemUnderMouse; };
			panel.MouseClick += handler;
			MethodInfo onMouseClick = typeof(ListViewerPanel).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
			onMouseClick.Invoke(panel, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
			panel.MouseClick -= handler;
			return selected;
		}

		[Fact]
		public void AClickSelectsTheLineUnderItAndNothingBelowTheLastLine()
		{
			List<IViewableListItem> items;
			ListViewerPanel panel = MakeList(3, out items);
			int h = items[0].Height;

			Assert.Same(items[1], Click(panel, 5, h + h / 2));
			Assert.Same(items[2], Click(panel, 5, 3 * h - 1));
			Assert.Null(Click(panel, 5, 3 * h + 1));
		}

		[Fact]
		public void AClickOnAScrolledListSelectsTheLineScrolledUnderIt()
		{
			List<IViewableListItem> items;
			ListViewerPanel panel = MakeList(30, out items);
			int h = items[0].Height;

			panel.ScrollPos = 5 * h;

			Assert.Equal(5 * h, panel.ScrollPos);
			Assert.Same(items[5], Click(panel, 5, h / 2));
			Assert.Same(items[7], Click(panel, 5, 2 * h + h / 2));
		}
	}
}
