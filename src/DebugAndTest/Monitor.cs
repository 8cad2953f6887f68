/*
 * Debug window that records, per player, AI notes and game events in two tree views, and also
 * shows memory and pathfinding diagnostics and a LAN message log. The constructor stores the one
 * instance in a static field, and every static entry point works through it, so the form must be
 * built before any of them is called. InitForNewGame creates one root per player, InitForNewTurn
 * adds a "Turn N" child under each root, and the Add/Append calls write text into that newest
 * child at a backslash-separated path. Every tenth turn, old AI turn nodes are folded into "Turns
 * a to b" groups and one expired group is deleted. AI and event recording does nothing while
 * aiTurnsToSave is 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using Armada2526.CoreGame;
using Armada2526.Campaign;
using Armada2526.Properties;
using Armada2526;
namespace Armada2526.DebugAndTest
{
	public class Monitor : Form
	{
		private IContainer components;
		private TabControl AIMonitor;
		private TabPage tabPage1;
		private TabPage tabPage2;
		private SplitContainer splitContainer1;
		private SplitContainer splitContainer2;
		private TreeView treeView1;
		private TextBox textBox1;
		private SplitContainer splitContainer3;
		private TreeView treeView2;
		private TextBox textBox2;
		private TabPage tabPage3;
		private SplitContainer splitContainer4;
		private TreeView treeView3;
		private TextBox textBox3;
		private TabPage LAN;
		private TextBox textBox4;

		public bool HasBeenDisposed;
		/// <summary>
		/// Used with Invoke to run the TreeView overload of InstanceAddTreeInfo on the form's UI
		/// thread when a caller is on another thread.
		/// </summary>
		private AddTreeInfoDelegate addTreeInfo;
		private static Monitor instance;
		/// <summary>
		/// Highest GC.GetTotalMemory reading seen so far; it is only updated when the Diagnostics
		/// tab refreshes on a node selection.
		/// </summary>
		private long maxMemoryUsed;
		/// <summary>
		/// Zero disables AI and event recording; a nonzero value also sets how many turns back
		/// DeletePastSellByData keeps grouped AI data.
		/// </summary>
		private static int aiTurnsToSave = 0;

		/// <summary>
		/// InitializeComponent runs before the singleton check, so a second construction builds its
		/// controls and then throws.
		/// </summary>
		public Monitor()
		{
			InitializeComponent();
			if (instance != null)
				throw new Exception("Monitor already created");

			instance = this;

			addTreeInfo = new AddTreeInfoDelegate(InstanceAddTreeInfo);

			// Node order matters: UpdateMemoryDiagnostics writes to index 0 ("Memory") and
			// SetPathingInfo writes to index 1 ("Pathfinding").
			treeView3.Nodes.Add(new TreeNodeEx("Memory"));
			treeView3.Nodes.Add(new TreeNodeEx("Pathfinding"));

			// Recording is turned off only when the monitor is neither shown nor saved; otherwise
			// the configured turn count is used.
			if (!Settings.Default.ShowMonitor && !Settings.Default.SaveMonitorData)
				aiTurnsToSave = 0;
			else
				aiTurnsToSave = Settings.Default.AIDebugInfoTurnsToSave;
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Builds four tabs: AI Monitor (treeView1 over textBox1), Game Events (treeView2 beside
		/// textBox2), Diagnostics (treeView3 beside textBox3) and LAN (textBox4), and wires the
		/// AfterSelect and TextChanged handlers.
		/// </summary>
		private void InitializeComponent()
		{
			this.AIMonitor = new TabControl();
			this.tabPage1 = new TabPage();
			this.splitContainer1 = new SplitContainer();
			this.splitContainer2 = new SplitContainer();
			this.treeView1 = new TreeView();
			this.textBox1 = new TextBox();
			this.tabPage2 = new TabPage();
			this.splitContainer3 = new SplitContainer();
			this.treeView2 = new TreeView();
			this.textBox2 = new TextBox();
			this.tabPage3 = new TabPage();
			this.splitContainer4 = new SplitContainer();
			this.treeView3 = new TreeView();
			this.textBox3 = new TextBox();
			this.LAN = new TabPage();
			this.textBox4 = new TextBox();
			this.AIMonitor.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.splitContainer2.Panel1.SuspendLayout();
			this.splitContainer2.Panel2.SuspendLayout();
			this.splitContainer2.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.splitContainer3.Panel1.SuspendLayout();
			this.splitContainer3.Panel2.SuspendLayout();
			this.splitContainer3.SuspendLayout();
			this.tabPage3.SuspendLayout();
			this.splitContainer4.Panel1.SuspendLayout();
			this.splitContainer4.Panel2.SuspendLayout();
			this.splitContainer4.SuspendLayout();
			this.LAN.SuspendLayout();
			this.SuspendLayout();
			// 
			// AIMonitor
			// 
			this.AIMonitor.Controls.Add(this.tabPage1);
			this.AIMonitor.Controls.Add(this.tabPage2);
			this.AIMonitor.Controls.Add(this.tabPage3);
			this.AIMonitor.Controls.Add(this.LAN);
			this.AIMonitor.Dock = DockStyle.Fill;
			this.AIMonitor.Location = new Point(0, 0);
			this.AIMonitor.Margin = new Padding(2);
			this.AIMonitor.Name = "AIMonitor";
			this.AIMonitor.SelectedIndex = 0;
			this.AIMonitor.Size = new Size(704, 345);
			this.AIMonitor.TabIndex = 0;
			this.AIMonitor.Tag = "";
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.splitContainer1);
			this.tabPage1.Location = new Point(4, 22);
			this.tabPage1.Margin = new Padding(2);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Padding = new Padding(2);
			this.tabPage1.Size = new Size(696, 319);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "AI Monitor";
			this.tabPage1.UseVisualStyleBackColor = true;
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = DockStyle.Fill;
			this.splitContainer1.Location = new Point(2, 2);
			this.splitContainer1.Margin = new Padding(2);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
			this.splitContainer1.Size = new Size(692, 315);
			this.splitContainer1.SplitterDistance = 350;
			this.splitContainer1.SplitterWidth = 3;
			this.splitContainer1.TabIndex = 0;
			// 
			// splitContainer2
			// 
			this.splitContainer2.Dock = DockStyle.Fill;
			this.splitContainer2.Location = new Point(0, 0);
			this.splitContainer2.Margin = new Padding(2);
			this.splitContainer2.Name = "splitContainer2";
			this.splitContainer2.Orientation = Orientation.Horizontal;
			this.splitContainer2.Panel1.Controls.Add(this.treeView1);
			this.splitContainer2.Panel2.Controls.Add(this.textBox1);
			this.splitContainer2.Size = new Size(350, 315);
			this.splitContainer2.SplitterDistance = 201;
			this.splitContainer2.SplitterWidth = 3;
			this.splitContainer2.TabIndex = 0;
			// 
			// treeView1
			// 
			this.treeView1.BackColor = SystemColors.ControlLight;
			this.treeView1.Dock = DockStyle.Fill;
			this.treeView1.Location = new Point(0, 0);
			this.treeView1.Margin = new Padding(2);
			this.treeView1.Name = "treeView1";
			this.treeView1.Size = new Size(350, 201);
			this.treeView1.TabIndex = 0;
			this.treeView1.AfterSelect += new TreeViewEventHandler(this.treeView1_AfterSelect);
			// 
			// textBox1
			// 
			this.textBox1.BackColor = SystemColors.Window;
			this.textBox1.Dock = DockStyle.Fill;
			this.textBox1.Location = new Point(0, 0);
			this.textBox1.Margin = new Padding(2);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new Size(350, 111);
			this.textBox1.TabIndex = 0;
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.splitContainer3);
			this.tabPage2.Location = new Point(4, 22);
			this.tabPage2.Margin = new Padding(2);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Padding = new Padding(2);
			this.tabPage2.Size = new Size(696, 319);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Game Events";
			this.tabPage2.UseVisualStyleBackColor = true;
			// 
			// splitContainer3
			// 
			this.splitContainer3.Dock = DockStyle.Fill;
			this.splitContainer3.Location = new Point(2, 2);
			this.splitContainer3.Margin = new Padding(2);
			this.splitContainer3.Name = "splitContainer3";
			this.splitContainer3.Panel1.Controls.Add(this.treeView2);
			this.splitContainer3.Panel2.Controls.Add(this.textBox2);
			this.splitContainer3.Size = new Size(692, 315);
			this.splitContainer3.SplitterDistance = 296;
			this.splitContainer3.SplitterWidth = 3;
			this.splitContainer3.TabIndex = 0;
			// 
			// treeView2
			// 
			this.treeView2.BackColor = SystemColors.MenuBar;
			this.treeView2.Dock = DockStyle.Fill;
			this.treeView2.Location = new Point(0, 0);
			this.treeView2.Margin = new Padding(2);
			this.treeView2.Name = "treeView2";
			this.treeView2.Size = new Size(296, 315);
			this.treeView2.TabIndex = 0;
			this.treeView2.AfterSelect += new TreeViewEventHandler(this.treeView2_AfterSelect);
			// 
			// textBox2
			// 
			this.textBox2.Dock = DockStyle.Fill;
			this.textBox2.Location = new Point(0, 0);
			this.textBox2.Margin = new Padding(2);
			this.textBox2.Multiline = true;
			this.textBox2.Name = "textBox2";
			this.textBox2.Size = new Size(393, 315);
			this.textBox2.TabIndex = 0;
			// 
			// tabPage3
			// 
			this.tabPage3.Controls.Add(this.splitContainer4);
			this.tabPage3.Location = new Point(4, 22);
			this.tabPage3.Margin = new Padding(2);
			this.tabPage3.Name = "tabPage3";
			this.tabPage3.Padding = new Padding(2);
			this.tabPage3.Size = new Size(696, 319);
			this.tabPage3.TabIndex = 2;
			this.tabPage3.Text = "Diagnostics";
			this.tabPage3.UseVisualStyleBackColor = true;
			// 
			// splitContainer4
			// 
			this.splitContainer4.Dock = DockStyle.Fill;
			this.splitContainer4.Location = new Point(2, 2);
			this.splitContainer4.Margin = new Padding(2);
			this.splitContainer4.Name = "splitContainer4";
			this.splitContainer4.Panel1.Controls.Add(this.treeView3);
			this.splitContainer4.Panel2.Controls.Add(this.textBox3);
			this.splitContainer4.Size = new Size(692, 315);
			this.splitContainer4.SplitterDistance = 230;
			this.splitContainer4.SplitterWidth = 3;
			this.splitContainer4.TabIndex = 0;
			// 
			// treeView3
			// 
			this.treeView3.Dock = DockStyle.Fill;
			this.treeView3.Location = new Point(0, 0);
			this.treeView3.Margin = new Padding(2);
			this.treeView3.Name = "treeView3";
			this.treeView3.Size = new Size(230, 315);
			this.treeView3.TabIndex = 0;
			this.treeView3.AfterSelect += new TreeViewEventHandler(this.treeView3_AfterSelect);
			// 
			// textBox3
			// 
			this.textBox3.Dock = DockStyle.Fill;
			this.textBox3.Location = new Point(0, 0);
			this.textBox3.Margin = new Padding(2);
			this.textBox3.Multiline = true;
			this.textBox3.Name = "textBox3";
			this.textBox3.Size = new Size(459, 315);
			this.textBox3.TabIndex = 0;
			// 
			// LAN
			// 
			this.LAN.Controls.Add(this.textBox4);
			this.LAN.Location = new Point(4, 22);
			this.LAN.Name = "LAN";
			this.LAN.Padding = new Padding(3);
			this.LAN.Size = new Size(696, 319);
			this.LAN.TabIndex = 3;
			this.LAN.Text = "LAN";
			this.LAN.UseVisualStyleBackColor = true;
			// 
			// textBox4
			// 
			this.textBox4.Dock = DockStyle.Fill;
			this.textBox4.Location = new Point(3, 3);
			this.textBox4.Multiline = true;
			this.textBox4.Name = "textBox4";
			this.textBox4.ScrollBars = ScrollBars.Vertical;
			this.textBox4.Size = new Size(690, 313);
			this.textBox4.TabIndex = 0;
			this.textBox4.TextChanged += new EventHandler(this.textBox4_TextChanged);
			// 
			// Monitor
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(704, 345);
			this.Controls.Add(this.AIMonitor);
			this.Margin = new Padding(2);
			this.Name = "Monitor";
			this.Text = "Monitor";
			this.AIMonitor.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.ResumeLayout(false);
			this.splitContainer2.Panel1.ResumeLayout(false);
			this.splitContainer2.Panel2.ResumeLayout(false);
			this.splitContainer2.Panel2.PerformLayout();
			this.splitContainer2.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.splitContainer3.Panel1.ResumeLayout(false);
			this.splitContainer3.Panel2.ResumeLayout(false);
			this.splitContainer3.Panel2.PerformLayout();
			this.splitContainer3.ResumeLayout(false);
			this.tabPage3.ResumeLayout(false);
			this.splitContainer4.Panel1.ResumeLayout(false);
			this.splitContainer4.Panel2.ResumeLayout(false);
			this.splitContainer4.Panel2.PerformLayout();
			this.splitContainer4.ResumeLayout(false);
			this.LAN.ResumeLayout(false);
			this.LAN.PerformLayout();
			this.ResumeLayout(false);
		}

		#endregion
		
		#region Serializable
		
		/// <summary>
		/// Holds the root nodes of the AI tree and the event tree so they can be stored with a
		/// saved game and restored by OnLoadGame.
		/// </summary>
		[Serializable]
		public class SaveData
		{
			public TreeNode[] aiData;
			public TreeNode[] eventData;
		}

		/// <summary>
		/// Tree node that carries a Value text shown in the matching text box when the node is
		/// selected; the Serialize/Deserialize overrides make Value travel with the node's
		/// serialized state.
		/// </summary>
		[Serializable]
		public class TreeNodeEx : TreeNode
		{
			public string Value;

			public TreeNodeEx(string text)
				: base(text)
			{
				Value = "";
			}
			
			protected TreeNodeEx(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}

			protected override void  Serialize(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext context)
			{
				base.Serialize(si, context);
				// The "Value" key must match the GetString key in Deserialize.
				si.AddValue("Value", Value);
			}
			protected override void Deserialize(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext context)
			{
				base.Deserialize(si, context);
				Value = si.GetString("Value");
			}

		}
		
		#endregion Serializable

		/// <summary>
		/// Roots are added in Game.players order, while later lookups index roots by p.Index, so
		/// that order has to match each player's Index.
		/// </summary>
		public static void InitForNewGame()
		{
			instance.treeView1.Nodes.Clear();
			instance.treeView2.Nodes.Clear();

			foreach (Player p in Game.players)
			{
				TreeNodeEx treeNode = new TreeNodeEx(p.ToString());
				string s = "Control " + (p.AI ? "AI" : "Human") + "\r\nRace " + p.Race + "\r\nIndex "+p.Index + "\r\nShort Name " + p.ShortName + "\r\nFull Name  " + p.FullName;
				treeNode.Value = s;
				instance.treeView1.Nodes.Add(treeNode);

				TreeNodeEx treeNodeP = new TreeNodeEx(p.ToString());
				treeNodeP.Value = s;
				instance.treeView2.Nodes.Add(treeNodeP);
			}

			// Only the event tree gets a "Before Start" child, so event calls made before the
			// first turn have a last child to write into.
			foreach (TreeNode t2 in instance.treeView2.Nodes)
			{
				TreeNodeEx ptn = new TreeNodeEx("Before Start");
				t2.Nodes.Add(ptn);
			}
		}

		/// <summary>
		/// Adds a "Turn N" child under every root, then writes each player's opening stats into
		/// that new child before grouping and pruning old AI data.
		/// </summary>
		public static void InitForNewTurn()
		{
			if (aiTurnsToSave == 0)
				return;

			foreach (TreeNode t1 in instance.treeView1.Nodes)
			{
				TreeNodeEx treeNode = new TreeNodeEx("Turn " + Game.CurrentTurn);
				t1.Nodes.Add(treeNode);
			}

			foreach (TreeNode t2 in instance.treeView2.Nodes)
			{
				TreeNodeEx ptn = new TreeNodeEx("Turn " + Game.CurrentTurn);
				t2.Nodes.Add(ptn);
			}

			foreach (Player p in Game.players)
			{
				string startStats = "Capital " + p.Capital + "\r\n" + "Colonies " + Colony.Count(p) + "\r\n" + "Own Population " + Colony.CountTotalPopOwn(p) + "\r\n" + "Total Population " + Colony.CountTotalPopAny(p) + "\r\n" + "Ships " + Ship.Count(p);

				TreeNodeEx treeNodeP = instance.treeView1.Nodes[p.Index] as TreeNodeEx;
				// The last child is the "Turn N" node added just above, so the stats land in the
				// current turn.
				TreeNodeEx ptn = treeNodeP.Nodes[treeNodeP.Nodes.Count - 1] as TreeNodeEx;
				ptn.Value = startStats;


				treeNodeP = instance.treeView2.Nodes[p.Index] as TreeNodeEx;
				ptn = treeNodeP.Nodes[treeNodeP.Nodes.Count - 1] as TreeNodeEx;
				ptn.Value = startStats;
			}

			GroupTurnEntries();
			DeletePastSellByData();
		}

		/// <summary>
		/// Writes the player's money summary into the current turn node itself (empty path) and
		/// builds a "Finances" child that breaks income and expenses down by source and category.
		/// </summary>
		public static void EndTurn()
		{
			if (aiTurnsToSave == 0)
				return;

			foreach (Player p in Game.players)
			{
				string s = "Income " + p.IncomeThisTurn.Total;
				// Appending to a node adds "\r\n" first, so a turn node holding "Ships 3" becomes
				// "Ships 3\r\nIncome 50".
				ApendPlayerEventInfo(p, "", s);
				s = "Treasury " + p.Money;
				ApendPlayerEventInfo(p, "", s);
				s = "Expenditure " + p.ExpensesThisTurn.Total;
				ApendPlayerEventInfo(p, "", s);
				s = string.Format("Bureaucracy {0:F3}", p.Bureaucracy);
				ApendPlayerEventInfo(p, "", s);

				s = "Income";
				// The non-append call replaces any earlier Finances text, so the breakdown starts
				// with "Income" and not with a blank line.
				AddPlayerEventInfo(p, "Finances", s);
				s = "Taxes\t\t\t" + p.IncomeThisTurn.GetTotal(IncomeSummary.Source.Tax);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Mining\t\t\t" + p.IncomeThisTurn.GetTotal(IncomeSummary.Source.Mining);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Diplomacy\t\t" + p.IncomeThisTurn.GetTotal(IncomeSummary.Source.Diplomacy);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Other\t\t\t" + p.IncomeThisTurn.GetTotal(IncomeSummary.Source.Unknown);
				ApendPlayerEventInfo(p, "Finances", s);

				s = "";
				ApendPlayerEventInfo(p, "Finances", s);

				s = "Expenses";
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Upkeep Ships\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.ShipUpkeep);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Upkeep Defences\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.DefenceUpkeep);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Upkeep Ground Units\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.GroundUnitUpkeep);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Upkeep Facilities\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.FacilitiesUpkeep);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Production Ships\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.ShipProduction);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Production Defences\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.DefenceProduction);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Production Ground Units\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.GroundUnitProduction);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Production Facilities\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.FacilityProduction);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Diplomacy\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.Diplomacy);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Bureaucracy\t\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.Bureaucracy);
				ApendPlayerEventInfo(p, "Finances", s);
				s = "Other\t\t\t" + p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.Unknown);
				ApendPlayerEventInfo(p, "Finances", s);
			}
		}

		/// <summary>
		/// From a non-UI thread, Invoke runs the write synchronously on the UI thread with the same
		/// arguments; passing treeView1 selects the TreeView overload.
		/// </summary>
		internal static void AddAIInfo(Player p, string path, string value, bool append)
		{
			if (aiTurnsToSave == 0)
				return;

			if (instance.InvokeRequired)
			{
				object[] args = { instance.treeView1, p, path, value, append };

				instance.Invoke(instance.addTreeInfo, args);
				return;
			}

			instance.InstanceAddTreeInfo(instance.treeView1, p, path, value, append);
		}

		/// <summary>
		/// Writes for the player whose turn it is, replacing any text already at the path.
		/// </summary>
		public static void AddAIInfo(string path, string value)
		{
			if (aiTurnsToSave == 0)
				return;

			AddAIInfo(Game.TurnPlayer, path, value, false);
		}

		public static void AppendAIInfo(string path, string value)
		{
			if (aiTurnsToSave == 0)
				return;

			AddAIInfo(Game.TurnPlayer, path, value, true);
		}

		/// <summary>
		/// Same routing as AddAIInfo, but into the event tree.
		/// </summary>
		internal static void AddPlayerEventInfo(Player p, string path, string value, bool append)
		{
			if (aiTurnsToSave == 0)
				return;

			if (instance.InvokeRequired)
			{
				object[] args = { instance.treeView2, p, path, value, append };

				instance.Invoke(instance.addTreeInfo, args);
				return;
			}

			instance.InstanceAddTreeInfo(instance.treeView2, p, path, value, append);
		}

		internal static void AddPlayerEventInfo(Player p, string path, string value)
		{
			AddPlayerEventInfo(p, path, value, false);
		}

		internal static void ApendPlayerEventInfo(Player p, string path, string value)
		{
			if (aiTurnsToSave == 0)
				return;

			AddPlayerEventInfo(p, path, value, true);
		}
		internal static void ApendPlayerEventInfo(string path, string value)
		{
			if (aiTurnsToSave == 0)
				return;

			AddPlayerEventInfo(Game.TurnPlayer, path, value, true);
		}

		#region Pathfinding

		/// <summary>
		/// Signature of the TreeNode overload of InstanceAddTreeInfo, used to marshal pathfinding
		/// writes.
		/// </summary>
		private delegate void AddNodeInfoDelegate(TreeNode node, string path, string value, bool append);

		/// <summary>
		/// Replaces the text at a path under the "Pathfinding" node; unlike the AI and event calls,
		/// this one does not check aiTurnsToSave.
		/// </summary>
		public static void SetPathingInfo(string path, string value)
		{
			if (instance.InvokeRequired)
			{
				object[] args = { instance.treeView3.Nodes[1], path, value, false };

				instance.Invoke(new AddNodeInfoDelegate(instance.InstanceAddTreeInfo), args);
				return;
			}

			instance.InstanceAddTreeInfo(instance.treeView3.Nodes[1], path, value, false);
		}
		#endregion

		#region File IO

		/// <summary>
		/// Copies references to the current root nodes into arrays; the nodes stay in their trees.
		/// </summary>
		public static SaveData GetSaveData()
		{
			SaveData sd = new SaveData();

			TreeNode[] data = new TreeNode[instance.treeView1.Nodes.Count];
			instance.treeView1.Nodes.CopyTo(data, 0);
			sd.aiData = data;

			data = new TreeNode[instance.treeView2.Nodes.Count];
			instance.treeView2.Nodes.CopyTo(data, 0);
			sd.eventData = data;

			return sd;
		}

		public static void OnLoadGame(SaveData sd)
		{
			// The trees are cleared before the null check, so loading without monitor data leaves
			// both trees empty.
			instance.treeView1.Nodes.Clear();
			instance.treeView2.Nodes.Clear();

			if (sd == null)
				return;

			instance.treeView1.Nodes.AddRange(sd.aiData);
			instance.treeView2.Nodes.AddRange(sd.eventData);
		}

		#endregion

		#region Network Monitor

		/// <summary>
		/// Messages that arrive while the window is hidden are dropped, not buffered.
		/// </summary>
		public static void AddNetworkMessage(string s)
		{
			if (instance.Visible)
			{
				instance.textBox4.AppendText(s + "\r\n");
			}
		}
		
		#endregion

		// user events
		#region User Events

		private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
		{
			if (e.Node.IsSelected)
				textBox1.Text = (e.Node as TreeNodeEx).Value;
			else
				textBox1.Text = "";
		}

		private void treeView2_AfterSelect(object sender, TreeViewEventArgs e)
		{
			if (e.Node.IsSelected)
				textBox2.Text = (e.Node as TreeNodeEx).Value;
			else
				textBox2.Text = "";
		}

		private void treeView3_AfterSelect(object sender, TreeViewEventArgs e)
		{
			// Refreshes memory and pathfinding figures first so the selected node shows current
			// values.
			UpdateDiagnostics();

			if (e.Node.IsSelected)
				textBox3.Text = (e.Node as TreeNodeEx).Value;
			else
				textBox3.Text = "";
		}

		/// <summary>
		/// When closed think we should dispose it, as we're not really a window that needs to be kept
		/// arround, we only show info about the game. Also disposing the monitor when we close prevents 
		/// us leaking memory and having to check if we've been closed when we adding info to the monitor
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			HasBeenDisposed = true;
		}

		protected override void OnDeactivate(EventArgs e)
		{
			base.OnDeactivate(e);
		}

		#endregion
		
		#region Instance add data

		/// <summary>
		/// Finds the player's root by p.Index, takes its newest child (the current turn, or "Before
		/// Start" in the event tree), and resolves the path below it.
		/// </summary>
		private void InstanceAddTreeInfo(TreeView tv, Player p, string path, string value, bool append)
		{
			TreeNode treeNodeP = tv.Nodes[p.Index];

			TreeNode ptn = treeNodeP.Nodes[treeNodeP.Nodes.Count - 1];
			TreeNodeEx tnx = FindOrCreate(ptn, path);

			if (append)
				tnx.Value += "\r\n" + value;
			else
				tnx.Value = value;
		}

		private void InstanceAddTreeInfo(TreeNode node, string path, string value, bool append)
		{
			TreeNodeEx treeNode = FindOrCreate(node, path);

			if (append)
				treeNode.Value += "\r\n" + value;
			else
				treeNode.Value = value;
		}

		/// <summary>
		/// Resolves a backslash path one segment at a time, creating missing nodes; for example
		/// "Fleet\\Target" finds or adds "Fleet" under root, then recurses with "Target". A null or
		/// empty path returns root itself, so "A\\" ends at node A.
		/// </summary>
		private static TreeNodeEx FindOrCreate(TreeNode root, string path)
		{
			if (path == null || path == "")
				return root as TreeNodeEx;

			int pos = path.IndexOf('\\');

			if (pos == -1)
			{
				foreach (TreeNode tn in root.Nodes)
				{
					// For the final segment, the first child with matching text is used.
					if (tn.Text == path)
						return tn as TreeNodeEx;
				}
				TreeNodeEx nn = new TreeNodeEx(path);
				root.Nodes.Add(nn);
				return nn;
			}

			string bit = path.Substring(0, pos);
			string rest = path.Substring(pos + 1);

			TreeNodeEx node = null;

			foreach (TreeNode tn in root.Nodes)
			{
				// For intermediate segments, the loop does not break, so among duplicate names the
				// last match is used.
				if (tn.Text == bit)
					node = tn as TreeNodeEx;
			}

			if (node == null)
			{
				node = new TreeNodeEx(bit);
				root.Nodes.Add(node);
			}

			return FindOrCreate(node, rest);
		}

		private void UpdateDiagnostics()
		{
			UpdateMemoryDiagnostics();
			PathManager.UpdateDiagnostics();
		}

		private void UpdateMemoryDiagnostics()
		{
			// Passing false does not force a collection, so the figure includes garbage that has
			// not been collected yet.
			long currentMem = GC.GetTotalMemory(false);
			if (currentMem>maxMemoryUsed)
				maxMemoryUsed=currentMem;

			string s = "Total Memory Use " + string.Format("{0:N0}", currentMem) + "\r\n";
			s += "Max Memory Use " + string.Format("{0:N0}", maxMemoryUsed) + "\r\n";

			// Generations run from 0 through GC.MaxGeneration inclusive.
			for (int i = 0; i <= GC.MaxGeneration; i++)
				s += "Collections: Gen " + i + " = " + GC.CollectionCount(i) + "\r\n";

			(treeView3.Nodes[0] as TreeNodeEx).Value = s;
		}

        /// <summary>Groups up old turn data so as to conserve memory</summary>

		private static void GroupTurnEntries()
		{
			// Runs on turns 14, 24, 34 and so on. At turn 24, startTurn is 11 and endTurn is 20,
			// so "Turn 11" and the nine siblings after it move under a new "Turns 11 to 20" node
			// placed where Turn 11 was. Only the AI tree is grouped, and it assumes those ten turn
			// nodes are consecutive siblings.
			if (Game.CurrentTurn % 10 == 4 && Game.CurrentTurn > 10)
			{
				int startTurn = Game.CurrentTurn - 13;
				int endTurn = startTurn + 9;
				string target = "Turn " + startTurn;

				foreach (Player p in Game.players)
				{
					TreeNode player = null;
					foreach (TreeNode tn in instance.treeView1.Nodes)
					{
						if (tn.Text == p.ToString())
						{
							player = tn;
							break;
						}
					}
					if (player != null)
					{
						TreeNode left = null;

						foreach (TreeNode tn in player.Nodes)
						{
							if (tn.Text == target)
							{
								left = tn;
								break;
							}
						}
						if (left != null)
						{
							string nt = "Turns " + startTurn + " to " + endTurn;
							TreeNodeEx nn = new TreeNodeEx(nt);
							int pos = left.Index;
							left.Remove();
							player.Nodes.Insert(pos, nn);
							nn.Nodes.Add(left);

							for (int i = 0; i < 9; i++)
							{
								// Each Remove shifts the next sibling into pos + 1, so the same
								// index picks up the following turn.
								TreeNode tn = player.Nodes[pos + 1];
								tn.Remove();
								nn.Nodes.Add(tn);
							}
						}
					}
				}
			}
		}

		/// <summary>Delete grouped turn data that is older than the turns to keep, to conserve memory</summary>

		private static void DeletePastSellByData()
		{
			// Removes the one group that holds turn CurrentTurn - aiTurnsToSave. With turn 34 and
			// 20 turns to save, startTurn is 14, turn is 10 * 1 + 1 = 11, and "Turns 11 to 20" is
			// deleted. Only that exact group name is looked for on each call.
			if (Game.CurrentTurn % 10 == 4 && Game.CurrentTurn > 10)
			{
				int startTurn = Game.CurrentTurn - aiTurnsToSave;

				int turn = 10 * (startTurn / 10) + 1;
				
				int endTurn = turn + 9;
				string target = "Turns " + turn + " to " + endTurn;

				foreach (Player p in Game.players)
				{
					TreeNode player = null;
					foreach (TreeNode tn in instance.treeView1.Nodes)
					{
						if (tn.Text == p.ToString())
						{
							player = tn;
							break;
						}
					}
					if (player != null)
					{
						TreeNode left = null;

						foreach (TreeNode tn in player.Nodes)
						{
							if (tn.Text == target)
							{
								left = tn;
								break;
							}
						}
						if (left != null)
						{
							player.Nodes.Remove(left);
						}
					}
				}
			}
		}

		#endregion

		private void textBox4_TextChanged(object sender, EventArgs e)
		{
		}
	}
}
