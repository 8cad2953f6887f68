/*
 * Shows a modal dialog for one military production item, with a 3D model viewer, a scrolling
 * description and a scrolling stats panel. The static Show method stores the capability list in a
 * static field, builds the dialog, assigns Model, resets the view and shows it modally. Setting
 * Model passes the item to the viewer and rebuilds both text panels; the stats panel reads the
 * static capability list to adjust attack, range and defence figures. Held buttons and the arrow
 * and plus/minus keys all route to the same helpers, which step the viewer's rotation, tilt and
 * zoom by fixed amounts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydato;
using Cydato.Forms;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.CampaignUI;
using Armada2526.CampaignUI.Reports;
using static Armada2526.SharedUI.CommonUI;

namespace Armada2526.SharedUI {
	/// <summary>
	/// Dialog for viewing the different ship classes in the game.
	/// </summary>
	class ShipViewerPanel : DescriptorDialog {
		/// <summary>
		/// Amount added to or subtracted from the viewer's Rotation for each key press or
		/// held-button repeat.
		/// </summary>
		private const double ROTATE_SPEED = 0.1;
		/// <summary>
		/// Amount added to or subtracted from the viewer's Tilt for each step.
		/// </summary>
		private const double TILT_SPEED = 0.05;
		/// <summary>
		/// Multiplicative zoom step: zooming in multiplies ViewDistance by 0.9 and zooming out
		/// divides by it, so one step in and one step out return to the start (100 becomes 90, then
		/// 100 again).
		/// </summary>
		private const float ZOOM_SPEED = 0.9f;

		private MilitaryProductionItem _model;
		private ImageButton okButton;
		private ImageButton resetViewButton;
		private RepeatingImageButton rotateLeftButton;
		private RepeatingImageButton rotateRightButton;
		private RepeatingImageButton tiltUpButton;
		private RepeatingImageButton tiltDownButton;
		private RepeatingImageButton zoomInButton;
		private RepeatingImageButton zoomOutButton;
		private MilitaryModelViewer miv;
		private DescriptorScrollPanel descriptionPanel;
		private DescriptorScrollPanel infoPanel;
		/// <summary>
		/// Static so that Show can set it before the constructor and the Model setter run. Every
		/// instance shares it, so a later Show call replaces the values used for later panel
		/// rebuilds.
		/// </summary>
		private static CapabilityList capList;
		
		private TextStyle nameStyle;
		private RectangleF nameArea;
		
		
		public ShipViewerPanel () : 
				base("ShipViewerPanel") {
			// The name area and style come from this panel's descriptor and are used by OnPaint to
			// draw the model name.
			nameArea = Descriptor.GetAreaF("NameArea");
			nameStyle = Descriptor.GetTextStyle("NameStyle");
			// Lets the form's OnKeyDown see keystrokes before the focused child button handles
			// them.
			KeyPreview = true;
			
			CreateControls();
		}
		
		
		/// <summary>
		/// The model to display the details of.
		/// </summary>
		public MilitaryProductionItem Model {
			get {return _model;}
			// The value must not be null, because both fill methods read members of Model.
			set {
				_model = value;
				miv.ModelType = _model;
				FillDescriptionPanel();
				FillInfoPanel();
				// Repaints the form so that OnPaint draws the new model's name.
				Invalidate();
			}
		}
		
		
		/// <summary>
		/// Resets the model viewer so that it is optimum for the model and has default rotation, tilt and zoom.
		/// </summary>
		public void ResetView() {
			miv.ResetView();
		}
		
		
		/// <summary>
		/// Create this panel and show it in a dialog box.
		/// </summary>
		/// <param name="it">The model to show in the viewer.</param>
		public static void Show(MilitaryProductionItem it, CapabilityList caps) {
			// Delegates with no colony.
			Show(it, null, caps);
		}


		/// <summary>
		/// Create this panel and show it in a dialog box.
		/// </summary>
		/// <param name="it">The model to show in the viewer.</param>
		public static void Show(MilitaryProductionItem it, Colony c, CapabilityList caps) {
			ShipViewerPanel dlg = null;
			try {
				// Assigned before the dialog is built and before Model is set, because setting
				// Model fills the info panel from capList.
				capList = caps;
				dlg = new ShipViewerPanel();
				dlg.Owner = Armada.Form;
				dlg.Model = it;
				// Runs after Model is assigned, so the viewer resets against the new model.
				dlg.ResetView();
				dlg.ShowDialog();
				dlg.Close();
			} catch (Exception) {
			} finally {
				if (dlg != null) {
					dlg.Close();
				}
			}
		}
		
		#region Overrides
		
		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);
			
			Graphics g = e.Graphics;
			
			// Draw the name
			if (Model != null) {
				String modelName = Model.Name;
				g.DrawString(modelName, nameStyle.font, nameStyle.brush, nameArea, DescriptorDialog.centredFormat);
			}
			
			// Draw the panel labels
			TextStyle labelStyle = Descriptor.GetTextStyle("LabelStyle");
			g.DrawString(StringDB.LOC[929], labelStyle.font, labelStyle.brush, Descriptor.GetPoint("DescriptionTextPos"));
			g.DrawString(StringDB.LOC[930], labelStyle.font, labelStyle.brush, Descriptor.GetPoint("InfoTextPos"));
		}
		
		/// <summary>
		/// Make sure this form receives keys the buttons would normally capture
		/// </summary>
		protected override bool IsInputKey(Keys keyData) {
			// Returning true for every key treats arrows and other navigation keys as input. They
			// then reach OnKeyDown instead of moving focus between the buttons.
			return true;
		}

		protected override void OnKeyDown(KeyEventArgs e) {
			// Each handled key sets SuppressKeyPress so no KeyPress event follows. Keys not listed
			// pass to the base handler untouched.
			switch(e.KeyCode) {
				case Keys.Left:
					RotateObject(true);
					e.SuppressKeyPress = true;
					break;
				case Keys.Up:
					TiltObject(true);
					e.SuppressKeyPress = true;
					break;
				case Keys.Right:
					RotateObject(false);
					e.SuppressKeyPress = true;
					break;
				case Keys.Down:
					TiltObject(false);
					e.SuppressKeyPress = true;
					break;
				case Keys.Oemplus:
				case Keys.Add:
					ZoomObject(true);
					e.SuppressKeyPress = true;
					break;
				case Keys.OemMinus:
				case Keys.Subtract:
					ZoomObject(false);
					e.SuppressKeyPress = true;
					break;
				case Keys.Space:
					miv.ResetView();
					e.SuppressKeyPress = true;
					break;
				case Keys.Enter:
					// Setting DialogResult on a modal form closes it and returns from ShowDialog.
					DialogResult = DialogResult.OK;
					e.SuppressKeyPress = true;
					break;
				case Keys.T:
					// Cycles through the model's textures. With 3 textures the number goes 0, 1, 2
					// and then wraps to 0. The >= test also resets any number already past the
					// last index.
					if (miv.TextureNumber >= miv.ModelType.TextureSet.Textures.Count-1){
						miv.TextureNumber = 0;
					}
					else {
						miv.TextureNumber += 1;
					}
					e.SuppressKeyPress = true;
					break;
				default:
					break;
			}
			base.OnKeyDown(e);
		}
		#endregion
		#region Control Event Handlers
		/// <summary>
		/// Closes the modal dialog and disposes the 3D viewer.
		/// </summary>
		private void okButton_Click (object sender, EventArgs e) {
			DialogResult = DialogResult.OK;
			miv.Dispose();
		}
		/// <summary>
		/// Called repeatedly while a repeating button is held. The sender is compared by reference
		/// to decide which action to take.
		/// </summary>
		private void ControlButton_Held(object sender, MouseEventArgs e) {
			if(sender == rotateLeftButton) {
				RotateObject(true);
			} else if(sender == rotateRightButton) {
				RotateObject(false);
			} else if(sender == tiltUpButton) {
				TiltObject(true);
			} else if(sender == tiltDownButton) {
				TiltObject(false);
			} else if(sender == zoomInButton) {
				ZoomObject(true);
			} else if(sender == zoomOutButton) {
				ZoomObject(false);
			}
			return;
		}
		private void ResetViewButton_Click(object sender, EventArgs e) {
			miv.ResetView();
		}
		protected override void OnVisibleChanged(EventArgs e) {
			base.OnVisibleChanged(e);
			if(Visible) {
				// Centres the dialog over its owner and takes focus so keystrokes reach OnKeyDown.
				CenterToParent();
				Focus();
			}
		}
		#endregion
		#region Control Creation
		/// <summary>
		/// Sizes, positions and images all come from named descriptor entries. The viewer's size
		/// and location are both taken from the "ViewerPanel" area.
		/// </summary>
		private void CreateControls() {
			okButton = Descriptor.CreateButton("CloseButton");
			okButton.Location = Descriptor.GetPoint("CloseButtonPos");
			okButton.ToolTipText = StringDB.LOC[918];
			okButton.Click += new EventHandler(okButton_Click);
			Controls.Add(okButton);

			// The rotate pair shares one tooltip, as does the tilt pair; the two zoom buttons have
			// separate tooltips.
			rotateLeftButton = CreateControlButton("RotateLeft", StringDB.LOC[931]);
			rotateRightButton = CreateControlButton("RotateRight", StringDB.LOC[931]);
			tiltUpButton = CreateControlButton("TiltUp", StringDB.LOC[932]);
			tiltDownButton = CreateControlButton("TiltDown", StringDB.LOC[932]);
			zoomInButton = CreateControlButton("ZoomIn", StringDB.LOC[933]);
			zoomOutButton = CreateControlButton("ZoomOut", StringDB.LOC[934]);

			resetViewButton = Descriptor.CreateButton("ResetView");
			resetViewButton.Location = Descriptor.GetPoint("ResetViewPos");
			resetViewButton.ToolTipText = StringDB.LOC[935];
			resetViewButton.Click += new EventHandler(ResetViewButton_Click);
			Controls.Add(resetViewButton);

			miv = new MilitaryModelViewer();
			miv.Size = Descriptor.GetArea("ViewerPanel").Size;
			miv.Location = Descriptor.GetArea("ViewerPanel").Location;
			Controls.Add(miv);
			
			descriptionPanel = new DescriptorScrollPanel("ShipViewerPanel\\DescriptionPanel");
			descriptionPanel.Location = Descriptor.GetPoint("DescriptionPanelPos");
			Controls.Add(descriptionPanel);

			infoPanel = new DescriptorScrollPanel("ShipViewerPanel\\InfoPanel");
			infoPanel.Location = Descriptor.GetPoint("InfoPanelPos");
			Controls.Add(infoPanel);
		}

		/// <summary>
		/// Looks up the position by appending "Pos" to the name, so "RotateLeft" is placed at
		/// "RotateLeftPos".
		/// </summary>
		private RepeatingImageButton CreateControlButton(string name, string toolTip) {
			RepeatingImageButton button = Descriptor.CreateRepeatingButton(name);
			button.Location = Descriptor.GetPoint(name+"Pos");
			button.ToolTipText = toolTip;
			button.MouseHeld += new MouseEventHandler(this.ControlButton_Held);
			Controls.Add(button);
			return button;
		}
		#endregion
		#region Miscellaneous UI
		private void RotateObject(bool left) {
			if (left) {
				// Rotating left increases Rotation, and rotating right decreases it.
				miv.Rotation = miv.Rotation + ROTATE_SPEED;
			} else {
				miv.Rotation = miv.Rotation - ROTATE_SPEED;
			}
		}
		private void TiltObject(bool up) {
			if (up) {
				// Tilting up increases Tilt, and tilting down decreases it.
				miv.Tilt = miv.Tilt + TILT_SPEED;
			} else {
				miv.Tilt = miv.Tilt - TILT_SPEED;
			}
		}
		private void ZoomObject(bool zoomIn) {
			if (zoomIn) {
				miv.ViewDistance = miv.ViewDistance * ZOOM_SPEED;
			} else {
				miv.ViewDistance = miv.ViewDistance / ZOOM_SPEED;
			}
		}
		private void FillDescriptionPanel() {
			// Builds the text from the model description and then splits it into one list item per
			// wrapped line.
			string desc = Model.Description;
			// Add the colony founding abilities of the model
			if (Game.IsCampaign && Game.UIPlayer != null) {
				int foundingLevel = Model.Capabilities.CapabilityLevel(CapabilityType.FoundColony);
				if (foundingLevel >= 0 && foundingLevel < 3) {
					string planets = "\n" + StringDB.LOC[2090] + "\n";

					HabitatType race = Game.UIPlayer.Race.Habitat;
					bool first = true;
					foreach (Star.PlanetType pt in Star.PlanetType.items) {
						if (pt.isValid && !pt.random && pt.GetFoundingLevel(race) == foundingLevel) {
							if (!first)
								planets += " : ";
							planets += pt.ScreenName;
							first = false;
						}
					}
					desc += planets;
				}
			}

			int maxChars = 64;
			char[] ch = new char[] { '\n' };
			// Wraps the text at 64 characters, then splits it at newlines so that each line
			// becomes its own StringItem.
			string newDesc = TaggedTextRenderer.WrapString(desc, maxChars);
			TextStyle style = Descriptor.GetSubPanel("DescriptionPanel").GetTextStyle("TextStyle");
			string[] descStrings = newDesc.Split(ch);
			List<IViewableListItem> descItems = new List<IViewableListItem>(descStrings.Length);
			foreach (string s in descStrings) {
				descItems.Add(new ListViewerPanel.StringItem(s, style.font, style.color));
			}
			descriptionPanel.ItemList = descItems;
		}
		/// <summary>
		/// Builds the stats list in a fixed order: weapons, defence, type-specific stats, special
		/// capabilities, costs and production facility. Spacer items separate the sections.
		/// </summary>
		private void FillInfoPanel(){
			PanelDescriptor infoPanelDesc = Descriptor.GetSubPanel("InfoPanel");
			TextStyle subpanelStyle = infoPanelDesc.GetTextStyle("TextStyle");
			TextStyle boldStyle = infoPanelDesc.GetTextStyle("BoldStyle");
			TaggedTextRenderer infoRender = new TaggedTextRenderer(subpanelStyle.font, subpanelStyle.color);
			infoRender.BoldFont = boldStyle.font;
			infoRender.BoldColor = boldStyle.color;

			TextStyle headerStyle = Descriptor.GetTextStyle("HeaderStyle");
			List<IViewableListItem> infoItems = new List<IViewableListItem>();
			infoItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[936], headerStyle.font, headerStyle.color));
			// Group the primary weapons together by type
			List<List<MilitaryProductionItem.Weapon>> groupedWeapons =
				Utils.Group<MilitaryProductionItem.Weapon>(Model.Weapons,
				new Matches<MilitaryProductionItem.Weapon>((x, y) => {
					return x.Type == y.Type && x.Attack == y.Attack && x.GroundAttack == y.GroundAttack;
				}));
			// Print the weapons at the top
			foreach (List<MilitaryProductionItem.Weapon> weaponGroup in groupedWeapons) {
				MilitaryProductionItem.Weapon weapons = weaponGroup[0];
				WeaponType weapon = weapons.Type;
				float attackStrength = weapon.CalculateAirAttack(weapons, capList);
				float range = weapon.Range;
				// Beam weapons take their range from the capability list, and other weapons use
				// the type's fixed Range.
				BeamWeaponBaseType beam = weapon as BeamWeaponBaseType;
				if (beam != null) {
					range = beam.GetRange(capList);
				}

				float groundAttack = weapon.CalculateGroundAttack(weapons, capList);

				string info = "<B>" + weaponGroup.Count + StringDB.LOC[937] + StringDB.GetGlobal("WN " + weapon.Name) + "</B>";
				infoItems.Add(new ListViewerPanel.TaggedTextItem(info, infoRender));
				info = StringDB.LOC[938] + attackStrength + "</B>";
				infoItems.Add(new ListViewerPanel.TaggedTextItem(info, infoRender));
				info = StringDB.LOC[939] + groundAttack + "</B>";
				infoItems.Add(new ListViewerPanel.TaggedTextItem(info, infoRender));
				info = StringDB.LOC[940] + range + "</B>";
				infoItems.Add(new ListViewerPanel.TaggedTextItem(info, infoRender));
			}
			infoItems.Add(new ListViewerPanel.Spacer(10));

			// The defensive and ground-attack stats
			infoItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[941], headerStyle.font, headerStyle.color));
			// Improved shields multiply defence by the rule's modifier, and robust ground units
			// then divide it. Each cast to int truncates: defence 10 with a modifier of 1.25 gives
			// 12, not 12.5. Without a capability list, the base defence is shown.
			int defence = Model.Defence;
			if (capList != null) {
				if (capList.HasCapability(CapabilityType.ImprovedShields))
					defence = (int)(defence * Rules.GetShieldModifier(capList.CapabilityLevel(CapabilityType.ImprovedShields)));
			}
			if (Model is GroundUnitType) {
				if (capList != null && capList.HasCapability(CapabilityType.Robust)) {
					float mod = Rules.GetRobustnessModifier(capList.CapabilityLevel(CapabilityType.Robust));
					defence = (int)(defence / mod);
				}
			}
			string defence2 = StringDB.LOC[942] + defence + "</B>";
			infoItems.Add(new ListViewerPanel.TaggedTextItem(defence2, infoRender));
			infoItems.Add(new ListViewerPanel.Spacer(10));

			// The special stats
			if (Model is DefenceType) {
				DefenceType defenceType = Model as DefenceType;
				// Defences and ground units show their transport size when transportable, and
				// otherwise show the non-transportable text.
				string transport;
				if (defenceType.Transportable) {
					transport = string.Format(StringDB.LOC[943], defenceType.TransportSize);
				} else {
					transport = StringDB.LOC[944];
				}
				infoItems.Add(new ListViewerPanel.TaggedTextItem(transport, infoRender));
			} else if (Model is GroundUnitType) {
				GroundUnitType groundUnit = Model as GroundUnitType;
				string transport;
				if (groundUnit.Transportable) {
					transport = string.Format(StringDB.LOC[945], groundUnit.TransportSize);
				} else {
					transport = StringDB.LOC[944];
				}
				infoItems.Add(new ListViewerPanel.TaggedTextItem(transport, infoRender));
			} else if (Model is ShipType) {
				ShipType ship = Model as ShipType;
				// Ships show speed, and show transport capacity only when it is above zero.
				String speed = (StringDB.LOC[946]+ship.Speed+"</B>");
				infoItems.Add(new ListViewerPanel.TaggedTextItem(speed, infoRender));
				if (ship.TransportCapacity > 0) {
					String pop = string.Format(StringDB.LOC[947],ship.TransportCapacity);
					infoItems.Add(new ListViewerPanel.TaggedTextItem(pop, infoRender));
				}
			}
			infoItems.Add(new ListViewerPanel.Spacer(10));

			// The special capabilities
			if (Model.Capabilities.Count > 0) {
				infoItems.Add(new ListViewerPanel.Spacer(10));
				infoItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[948], headerStyle.font, headerStyle.color));
				PanelDescriptor capPanel = Descriptor.GetSubPanel("SpecialAbilityItem");
				foreach (Capability ca in Model.Capabilities) {
					CapabilityViewer capView = new CapabilityViewer(capPanel, ca);
					infoItems.Add(capView);
				}
				infoItems.Add(new ListViewerPanel.Spacer(10));
			}
			infoItems.Add(new ListViewerPanel.Spacer(10));

			// Costs etc
			infoItems.Add(new ListViewerPanel.StringItem(StringDB.LOC[949], headerStyle.font, headerStyle.color));
			// Upkeep and construction cost share one line. Construction population is shown only
			// when it is nonzero.
			string cost = StringDB.LOC[950]+Model.BaseUpkeep+StringDB.LOC[951]+Model.ConstructionCost;
			infoItems.Add(new ListViewerPanel.TaggedTextItem(cost, infoRender));
			cost = StringDB.LOC[952]+Model.ConstructionTime+"</B>";
			infoItems.Add(new ListViewerPanel.TaggedTextItem(cost, infoRender));
			if (Model.ConstructionPopulation != 0) {
				cost = StringDB.LOC[953]+Model.ConstructionPopulation+StringDB.LOC[954];
				infoItems.Add(new ListViewerPanel.TaggedTextItem(cost, infoRender));
			}

			// Production facility
			FacilityType pFac = FacilityType.Types.Find(delegate(FacilityType x) { return x.Level((Model is DefenceType) ? CapabilityType.ProduceDefences : (Model is GroundUnitType) ? CapabilityType.ProduceGroundUnits : CapabilityType.ProduceShips) >= Model.ProductionLevel; });
			// Find returns null when no facility qualifies, and then the section is left out.
			if (pFac != null) {
				infoItems.Add(new ListViewerPanel.TaggedTextItem(StringDB.LOC[955], infoRender));
				infoItems.Add(new ListViewerPanel.TaggedTextItem("  <B>" + pFac.Name + "</B>", infoRender));
			}

			infoPanel.ItemList = infoItems;
		}
		#endregion
	}


}
