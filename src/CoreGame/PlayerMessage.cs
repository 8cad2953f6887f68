/*
 * Supplies the base for messages shown as rows in a list viewer, plus one message asking a player
 * whether to honour a defensive alliance. The base keeps a descriptor name and icon name across
 * saves, rebuilds its panel descriptors in LoadGraphics, picks a style from the Highlight,
 * PickedOut and Viewed flags, and paints background, icon, title and body into areas offset by the
 * row rectangle. The explicit list-item members forward to overridable painting and positioning.
 * PMHonorDefensiveAlliance is settled either by a dialog in Open or by AIProcess, and both routes
 * end in Decided, which applies the choice and marks the message decided.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

using Armada2526.CoreTypes;
using Armada2526.SharedUI;

namespace Armada2526.CoreGame
{
    [Serializable]
    abstract class PlayerMessageBase : Cydato.Forms.IMouseableListItem, Cydato.Forms.IViewableListItem, IAutoToolTip
    {
		/// <summary>
		/// Shared by every message and built once in the static constructor, so painting allocates
		/// no formats.
		/// </summary>
		protected static readonly StringFormat centredFormat;
        protected static readonly StringFormat leftBottomFormat;
        protected static readonly StringFormat leftTopFormat;

		/// <summary>
		/// Panel descriptors and controls are not saved; the list viewer rebuilds them through
		/// LoadGraphics.
		/// </summary>
		[NonSerialized]
		protected PanelDescriptor descriptor = null;
		[NonSerialized]
		protected PanelDescriptor highlightDescriptor = null;
		[NonSerialized]
		protected PanelDescriptor warnDescriptor = null;
		[NonSerialized]
		protected PanelDescriptor viewedDescriptor = null;
        /// <summary>
        /// Not marked NonSerialized, so it survives a save and lets LoadGraphics rebuild the
        /// descriptors; the parameterless constructor sets it to "NormalMessage".
        /// </summary>
        string descriptorName = null;

		[NonSerialized]
		protected List<Control> controls = null;
        
        /// <summary>
        /// Kept so AfterDeserialization can replay SetIcon with the same name.
        /// </summary>
        string iconName;

		#region abstracts
		//========================================\\
        // abstracts
        public abstract void Open();
       #endregion

       

        


        #region constructor
        //----------------------------------------\\
        // constructor

        public PlayerMessageBase() : this("NormalMessage") {}
        public PlayerMessageBase(String descriptorName)
       {
            this.descriptorName = descriptorName;
       }

        static PlayerMessageBase()
        {
            centredFormat = new StringFormat();
            centredFormat.Alignment = StringAlignment.Center;
            centredFormat.LineAlignment = StringAlignment.Center;

            leftBottomFormat = new StringFormat();
            leftBottomFormat.Alignment = StringAlignment.Near;
            leftBottomFormat.LineAlignment = StringAlignment.Center;

            leftTopFormat = new StringFormat();
            leftTopFormat.Alignment = StringAlignment.Near;
            leftTopFormat.LineAlignment = StringAlignment.Near;
         
        }
        #endregion
 
        //------------------------------------------------------\\
        public bool Viewed { get; set; }
		public bool PaintAsViewed { get; set; }

 
     
		//-----------------------------------------------------------------\\
		// main values  all inherited
		public virtual bool IsBlocking
		{
			get { return false; }
		}
		public virtual bool IsExpired
		{
			get { return false; }
		}

		
		public SPos? Pos { get; set; }

        public bool PickedOut { get; set; }

        public Image Icon { get; protected set; }
        
		//----------------------------------\\
		public virtual void AIProcess() {}
        //----------------------------------\\
      

		public bool Highlight { get; set; }

		public virtual void LoadGraphics()
		{
			// Height, painting and the area lookups all read descriptor, so this must run before
			// the item is measured or drawn.
			descriptor = PanelDescriptor.GetDescriptor(descriptorName);
			
			highlightDescriptor = descriptor.GetSubPanel("HighlightStyle");
			warnDescriptor = descriptor.GetSubPanel("WarnStyle");
			viewedDescriptor = descriptor.GetSubPanel("ViewedStyle");
			// ToolTipText is implemented explicitly, so it can only be set through the interface.
			IAutoToolTip toolTip = (IAutoToolTip)this;
			toolTip.ToolTipText = Cydato.StringDB.LOC[1101];
		}
		//--------------------------------------------------------\\
		protected PanelDescriptor GetStyleDescriptor()
		{
			// Precedence is highlight, then picked out, then viewed; a message that is both
			// Highlight and Viewed draws in the highlight style.
			if (Highlight) return highlightDescriptor;
			if (PickedOut) return warnDescriptor;
			if (Viewed || PaintAsViewed) return viewedDescriptor;
			return descriptor;
		}
		protected virtual void PaintListView(Graphics g, System.Drawing.Rectangle r)
		{
			PanelDescriptor pd = GetStyleDescriptor();
			pd.DrawBackground(g, r);
            
           if (Icon != null)
            {
                // The icon area comes from the base descriptor, so the icon sits in the same place
                // whichever style is active.
                System.Drawing.Rectangle r2 = descriptor.GetArea("IconArea");
                r2.Offset(r.Location);

                // Scales the icon to the area's width and keeps its aspect ratio, centring it
                // vertically: a 32x40 area with a 64x48 icon gives ratio 0.5, height 24 and a
                // downward shift of 8. An icon taller than the area gets a negative shift and
                // spills past it.
                float ratio = (float)r2.Width / (float)Icon.Width;
                int height = (int)(ratio * Icon.Height);
                r2.Y += (r2.Height - height) / 2;
                r2.Height = height;
                g.DrawImage(Icon, r2);
            }

		}
		protected void PaintListViewTitle(Graphics g, Rectangle r, String title)
		{
			PanelDescriptor pd = GetStyleDescriptor();
			RectangleF actualRect = GetListViewArea("TitleTextArea", r);
           
            SharedUI.CommonUI.TextStyle textStyle = pd.GetTextStyle("TitleText");
            
            g.DrawString(title, textStyle.font, textStyle.brush, actualRect, leftTopFormat);
            
		}
		protected void PaintListViewBody(Graphics g, Rectangle r, String title)
		{
			PanelDescriptor pd = GetStyleDescriptor();
            RectangleF actualRect = GetListViewArea("BodyTextArea", r);
           
			SharedUI.CommonUI.TextStyle textStyle = pd.GetTextStyle("BodyText");
            // leftBottomFormat aligns text near horizontally and centres it vertically, whereas
            // the title uses top-left alignment.
            g.DrawString(title, textStyle.font, textStyle.brush, actualRect, leftBottomFormat);
		}
		protected PointF GetListViewPoint(String name, System.Drawing.Rectangle r)
		{
            System.Drawing.Point pnt = descriptor.GetPoint(name);
            pnt.Offset(r.Location);
            return new PointF(pnt.X, pnt.Y);
		}

		/// <summary>
		/// Descriptor areas are relative to the row, so they are offset by the row's origin to get
		/// drawing coordinates.
		/// </summary>
		protected RectangleF GetListViewArea(String name, System.Drawing.Rectangle r)
		{
			System.Drawing.Rectangle rect = descriptor.GetArea(name);
            rect.Offset(r.Location);
            return new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
			
		}

        

        protected void SetIcon(string name)
        {
            iconName = name;
            // Stores the name as well as the image so the icon can be reloaded after
            // deserialization.
            Icon = Armada.imageManager.LoadFile(name);
        }

        #region nonuserciop
        //=============================================================\\
        // nonusercode
       int Cydato.Forms.IViewableListItem.Height
        {
            // Every message of one descriptor shares a row height.
            get { return descriptor.Size.Height; }
        }

      
        IEnumerable<Control> Cydato.Forms.IViewableListItem.Controls
        {
            get
            {
                // Null unless a subclass fills the list.
                return controls;
            }
        }

        void Cydato.Forms.IViewableListItem.PositionControls(System.Drawing.Rectangle r)
        {
            PositionControls(r);
        }


        protected virtual void PositionControls(System.Drawing.Rectangle r)
        {
        }
        

        void Cydato.Forms.IViewableListItem.Paint(Graphics g, System.Drawing.Rectangle r)
        {
            PaintListView(g, r);
        }
        
		string toolTipText = null;
		string IAutoToolTip.ToolTipText
		{
			get { return toolTipText; }
			set { toolTipText = value; }
		}

		[System.Runtime.Serialization.OnDeserialized]
		internal void AfterDeserialization(System.Runtime.Serialization.StreamingContext context)
		{
            // Only the icon is reloaded here: the list viewer calls LoadGraphics before it shows the
            // message, once the loaded map is in place.
            if (iconName != null) SetIcon(iconName);
		}

        #endregion

	}




	[Serializable]
	class PMHonorDefensiveAlliance : PlayerMessageBase
	{
		Player ally;
		Player attacker;
		Player player;

		/// <summary>
		/// Once set, IsBlocking turns false and IsExpired turns true, so no later turn decides the
		/// message again.
		/// </summary>
		bool isDecided = false;

		#region constructor
		//-------------------------------------------------------------\\
		public PMHonorDefensiveAlliance(Player p, Player attacker, Player target)
		{
			this.attacker = attacker;
			this.ally = target;
			player = p;
			SetIcon("@MsgDiplomaticMessage");

		}
        //------------------------------------------------------\\

		#endregion // constructor

		protected override void PaintListView(Graphics g, System.Drawing.Rectangle r)
		{
			base.PaintListView(g, r);
			base.PaintListViewTitle (g, r, Cydato.StringDB.LOC[1104]);
			base.PaintListViewBody (g, r, ally.ShortName);
		}

		public override void Open()
		{
			string s =  
				String.Format(Cydato.StringDB.LOC[1105], attacker.FullName, ally.FullName) +
				String.Format(Cydato.StringDB.LOC[1106], ally.ShortName);

			// An extra sentence about the attacker is added only while a no-attack period with the
			// attacker still has turns to run.
			if (Game.Diplomacy.TurnsToKeepPeace(player, attacker) > 0)
			{
				s += String.Format(Cydato.StringDB.LOC[1107], attacker.ShortName);
			}

			s = s + Cydato.StringDB.LOC[1108] + attacker.FullName + "?";
			// Confirming means joining the war against the attacker; cancelling records a refusal,
			// and both paths go through Decided.
			Boolean b = ConfirmationDialog.Show(Cydato.StringDB.LOC[1109], s);
			
			if (b == true)
			{
				Decided(true);
			}
			else Decided(false);
		}

		//---------------------------------------------\\
		// called each turn whether or not the owner is a human player
		// so that they can always process their automatic messages
		public override void AIProcess()
		{
			// Skips the AI decision once the message is decided or the situation behind it has
			// ended.
			if (IsExpired) return ;//+++++++++++++++++++\\

			base.AIProcess();

			// Asks the owner's AI relations whether to join the war against the attacker and
			// applies that answer.
			bool attack = player.AIPlayer.Relations.HonorDefensiveAlliance(attacker, ally);
			
			Decided(attack);
		}

		public override bool IsBlocking
		{
			get
			{
				// Holds the owner up until a choice is made, whether or not the situation has
				// since changed.
				return !isDecided;
			}
		}

		public override bool IsExpired
		{
			get
			{
				// Expires when decided, when the player is already at war with the attacker, or
				// when the ally and the attacker are no longer at war.
				return isDecided || Game.Diplomacy.AtWar(player,attacker) || !Game.Diplomacy.AtWar(ally,attacker);
			}
		}

		private void Decided(bool attack)
		{
			// Diplomacy records the choice for every player; a human player also issues a response
			// order carrying the same arguments.
			Game.Diplomacy.HonorDefensiveAlliance(player,attacker,ally,attack);

			if (player.Human)
				Order.AddRespondDefensiveAllianceOrder(player, attacker, ally, attack);
			// Set last, after the choice has been applied and any order added.
			isDecided = true;
			return ;
		}

	}

}
