/*
 * Builds a dialog that shows every facility, ship, defence and ground unit type as a production
 * icon, then shows ships, defences and ground units again as micro views. CreateItems packs the
 * icon controls into ItemViewer rows of up to six and gives the row list to a ListViewerPanel.
 * OnLayout puts the panel and a Close button at fixed spots. Each icon's tooltip gets its width
 * and height added to it.
 */
using System;
using System.Collections.Generic;
using Cydato.Forms;
using System.Windows.Forms;

using Armada2526.CampaignUI;
using System.Drawing;
using Armada2526.CoreTypes;

namespace Armada2526.SharedUI
{
	internal class IconTestDialog : ArmadaDialog
	{
		#region Member Vars
		ListViewerPanel viewPanel;
		
		Button closeButton = new Button();
		
		#endregion
		
		#region Construction and Destruction
		public IconTestDialog()
			: base(new Size(450, 600), false)
		{
			viewPanel = new ListViewerPanel(new ArmadaVScrollBar());

			viewPanel.Size = new Size(430, 520);
			viewPanel.BackColor = Color.Black;
			
			Size = new Size(450, 600);
			
			// Wire ourselves in to the controls
			Controls.Add(closeButton);
			
			// DialogResult OK lets a click close a modal dialog by itself, without help from the
			// empty Click handler.
			closeButton.DialogResult = DialogResult.OK;
			closeButton.Click += new EventHandler(closeButton_Click);
			
			closeButton.Text = "Close";
			
			Controls.Add(viewPanel);
			
			CenterToParent();

			CreateItems();
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
		}
		#endregion
		
		#region Event Handlers
		
		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout (levent);
			
			// The fixed spot assumes the 450x600 size set in the constructor.
			closeButton.Location = new Point(360, 540);
			
			// OnLayout can run during the base constructor's ResumeLayout, before viewPanel is
			// set; closeButton is already set by its field initializer.
			if (viewPanel != null)
				viewPanel.Location = new Point(5, 10);
		}
				
		protected override void OnVisibleChanged(EventArgs e)
		{
			// Centres again on each show, since the parent window is only known or placed at that
			// point.
			if (Visible == true)
			{
				CenterToParent();
			}
			
			base.OnVisibleChanged (e);
		}
		#endregion
		
		#region Piecemeal utility methods for pumping all kinds of icons in to the dialog
		class ItemViewer : IViewableListItem
		{
			public const int MaxItems = 6;

			/// <summary>
			/// The tallest control plus 2 pixels, so there is a 1-pixel margin above and below;
			/// controls 40 and 55 high give a row of 57.
			/// </summary>
			public int Height
			{
				get 
				{
					int iHeight = 0;

					foreach (Control ctrl in items)
						iHeight = Math.Max(iHeight, ctrl.Height);

					return iHeight + 2;
				}
			}

			public List<Control> items = new List<Control>();

			#region IViewableListItem Members

			public System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> Controls
			{
				get { return items; }
			}

			public void PositionControls(System.Drawing.Rectangle r)
			{
				// Places controls left to right from 1 pixel in, with 1-pixel gaps; y never
				// changes, so each viewer is one line.
				int x = 1, y = 1;
				foreach (Control ctrl in items)
				{
					ctrl.Location = new Point(r.X + x, r.Y + y);
					x += ctrl.Width + 1;
				}
			}

			public void Paint(System.Drawing.Graphics g, System.Drawing.Rectangle r)
			{

			}

			#endregion

		}

		void CreateItems()
		{
			List<IViewableListItem> itemList = new List<IViewableListItem>();

			try
			{
				ItemViewer iv = null;
				ProductionItemViewer piv;

				foreach (FacilityType ft in FacilityType.Types)
				{
					// Starts a new row when there is none or the current one holds MaxItems;
					// setting iv to null before each loop puts each type group on fresh rows.
					if (iv == null || iv.items.Count == ItemViewer.MaxItems)
					{
						iv = new ItemViewer();
						itemList.Add(iv);
					}

					piv = new ProductionItemViewer(ft);
					piv.ToolTipText += "\n" + piv.Width + " : " + piv.Height;
					iv.items.Add(piv);
				}

				iv = null;
				foreach (ShipType st in ShipType.Types)
				{
					if (iv == null || iv.items.Count == ItemViewer.MaxItems)
					{
						iv = new ItemViewer();
						itemList.Add(iv);
					}

					piv = new ProductionItemViewer(st);
					piv.ToolTipText += "\n" + piv.Width + " : " + piv.Height;
					// The ID line is added only when it differs from the shown name.
					if (st.Name != st.ID)
						piv.ToolTipText += "\nID " + st.ID;

					iv.items.Add(piv);
				}

				iv = null;
				foreach (DefenceType dt in DefenceType.Types)
				{
					if (iv == null || iv.items.Count == ItemViewer.MaxItems)
					{
						iv = new ItemViewer();
						itemList.Add(iv);
					}

					piv = new ProductionItemViewer(dt);
					piv.ToolTipText += "\n" + piv.Width + " : " + piv.Height;
					iv.items.Add(piv);
				}

				iv = null;
				foreach (GroundUnitType gut in GroundUnitType.Types)
				{
					if (iv == null || iv.items.Count == ItemViewer.MaxItems)
					{
						iv = new ItemViewer();
						itemList.Add(iv);
					}

					piv = new ProductionItemViewer(gut);
					piv.ToolTipText += "\n" + piv.Width + " : " + piv.Height;
					iv.items.Add(piv);
				}
				


				// micro viewers

				iv = null;
				foreach (ShipType st in ShipType.Types)
				{
					if (iv == null || iv.items.Count == ItemViewer.MaxItems)
					{
						iv = new ItemViewer();
						itemList.Add(iv);
					}

					MicroViewShip msv = new MicroViewShip(st);
					msv.ToolTipText +=  "\n" + msv.Width + " : " + msv.Height;
					iv.items.Add(msv);
				}

				iv = null;
				foreach (DefenceType dt in DefenceType.Types)
				{
					if (iv == null || iv.items.Count == ItemViewer.MaxItems)
					{
						iv = new ItemViewer();
						itemList.Add(iv);
					}

					MicroViewShip msv = new MicroViewShip(dt);
					msv.ToolTipText += "\n" + msv.Width + " : " + msv.Height;
					iv.items.Add(msv);
				}

				iv = null;
				foreach (GroundUnitType gut in GroundUnitType.Types)
				{
					if (iv == null || iv.items.Count == ItemViewer.MaxItems)
					{
						iv = new ItemViewer();
						itemList.Add(iv);
					}

					MicroViewShip msv = new MicroViewShip(gut);
					msv.ToolTipText += "\n" + msv.Width + " : " + msv.Height;
					iv.items.Add(msv);
				}

				// Set only after every row is built; an exception anywhere above drops the whole
				// list, and the panel stays empty.
				viewPanel.ItemList = itemList;



			}
			catch (Exception)
			{
			}
		}
		#endregion
	}
}
