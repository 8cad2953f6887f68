/*
 * Shows a small arrow-shaped marker that flashes beside a named control and waits for the user to
 * click it in a given way. MarkControl records a backslash-separated path of control Tag values,
 * picks the bitmap for the click type and tries to find and attach to the control chain under this
 * marker's parent. A self-restarting timer then moves the arrow back and forth and re-finds the
 * chain if it was lost. A matching click on the last control of the chain, or ButtonClicked for
 * buttons that report themselves, calls StopShowing, which unhooks every handler and ends the
 * timer loop.
 */
#region Using
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Timers;
using Armada2526.SharedUI;
using Cydato;
#endregion


namespace Armada2526.HelpAndAdvice
{
    class MarkerArrow : UserControl
    {
        /// <summary>
        /// Fires once per Start, because AutoReset is false; ticker_Elapsed restarts it only while
        /// targetName is set.
        /// </summary>
        protected System.Timers.Timer ticker = new System.Timers.Timer();
        /// <summary>
        /// The controls found by FindControl, from the outermost to the target at the end; null
        /// while not attached.
        /// </summary>
        private List<Control> controlChain = null;
        /// <summary>
        /// The handler delegates are kept so DetachFromAll can unsubscribe the same instances it
        /// subscribed.
        /// </summary>
        private EventHandler visibleHandler = null;
        private EventHandler parentHandler = null;
        private EventHandler buttonClickHandler = null;
        private MouseEventHandler singleClickHandler = null;
        private MouseEventHandler doubleClickHandler = null;
        private Brush fillBrush = null;
        /// <summary>
        /// Phase angle for the back-and-forth motion, stepped by pi/4 on each tick.
        /// </summary>
        private double theta = 0.0;
        private string targetName = null;
        private ActionType action = MarkerArrow.ActionType.None;
        Bitmap currentBitmap = null;

        /// <summary>
        /// The most recently constructed marker, used by the static ButtonClicked.
        /// </summary>
        private static MarkerArrow current = null;
        /// <summary>
        /// Loaded on first construction and shared by every instance; the index order matches the
        /// switch in MarkControl.
        /// </summary>
        private static Bitmap[] arrowBMs = null;

        public MarkerArrow()
        {
            this.BackColor = System.Drawing.Color.Green;

            if (arrowBMs == null)
            {
                arrowBMs = new Bitmap[3];
                arrowBMs[0] = Armada.imageManager.LoadFile("@Marker Arrow Left Click");
                arrowBMs[1] = Armada.imageManager.LoadFile("@Marker Arrow Right Click");
                arrowBMs[2] = Armada.imageManager.LoadFile("@Marker Arrow Double Left Click");
            }

            this.Size = new Size(39, 39);
            SetRegion();
            // create a fill brush just once and for all
            if (fillBrush == null)
            {
                fillBrush = new LinearGradientBrush(Point.Empty, new Point(this.Width, this.Height), Color.LightGreen, Color.Green);
            }
            ticker.Interval = 100.0;                // this is the time base for flashing the marker, lower = faster
            // Raises Elapsed on this control's UI thread, so the handler can move the marker and
            // touch other controls.
            ticker.SynchronizingObject = this;
            ticker.Elapsed += ticker_Elapsed;
            ticker.AutoReset = false;
            current = this;
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                DetachFromAll();
                if (ticker != null)
                {
                    ticker.Dispose();
                    ticker = null;

                    fillBrush.Dispose();
                    fillBrush = null;
                }
            }
        }

        public enum ActionType
        {
            None = 0,
            LeftClick,
            RightClick,
            DoubleLeftClick
        }
        public enum ItemType
        {
            Unknown = 0,
            Control,
            Star
        }

        // Put is beside the target control, with an arrow pointing at the control
        public void MarkControl(string controlName, ActionType act)
        {
            targetName = controlName;
            action = act;
            switch (act)
            {
                case ActionType.LeftClick:
                    currentBitmap = arrowBMs[0];
                    break;
                case ActionType.RightClick:
                    currentBitmap = arrowBMs[1];
                    break;
                case ActionType.DoubleLeftClick:
                    currentBitmap = arrowBMs[2];
                    break;
                default:
                    // Unknown actions, including None, leave the previous bitmap in place.
                    Trace.Assert(false, Cydato.StringDB.LOC[224] + act);
                    break;
            }

            if (AttachToControl(controlName))
                Show();

            ticker.Start();
        }

        public void StopShowing()
        {
            if (ticker != null)
                ticker.Stop();
            DetachFromAll();
            Hide();
            targetName = null;
        }

        /// <summary>
        /// Matching ignores case; an unknown string asserts and falls back to None.
        /// </summary>
        public static ActionType StringToAction(string s)
        {
            switch (s.ToLower())
            {
                case "left click":
                    return ActionType.LeftClick;
                case "right click":
                    return ActionType.RightClick;
                case "double left click":
                    return ActionType.DoubleLeftClick;
                case "none":
                    return ActionType.None;
                default:
                    Trace.Assert(false, Cydato.StringDB.LOC[225] + s);
                    return ActionType.None;
            }
        }
        public static ItemType StringToItemType(string s)
        {
            switch (s.ToLower())
            {
                case "control":
                    return ItemType.Control;
                case "star":
                    return ItemType.Star;
                default:
                    Trace.Assert(false, Cydato.StringDB.LOC[226] + s);
                    return ItemType.Unknown;
            }
        }

        /// <summary>
        /// Lets a custom button report its own click, since AttachToControlChain hooks no Click
        /// handler for it. Only a LeftClick marker whose target is the sender stops.
        /// </summary>
        public static void ButtonClicked(Control sender)
        {
            if (current == null || current.controlChain == null || current.controlChain.Count == 0)
                return;
            Control last = current.controlChain[current.controlChain.Count - 1];
            if (last == sender && current.action == ActionType.LeftClick)
                current.StopShowing();
        }

        private bool AttachToControl(string controlName)
        {
            // Clears any earlier attachment first, so handlers are never subscribed twice.
            DetachFromAll();
            controlChain = FindControl(controlName);
            if (controlChain == null)
                return false;

            AttachToControlChain();

            SetLocation();
            return true;
        }

        private void AttachToControlChain()
        {
            visibleHandler = new EventHandler(c_VisibleChanged);
            parentHandler = new EventHandler(c_ParentChanged);
            foreach (Control control in controlChain)
            {
                control.VisibleChanged += visibleHandler;
                control.ParentChanged += parentHandler;
            }

            Control target = controlChain[controlChain.Count - 1];

            // Buttons get Click, so keyboard activation also counts; custom buttons are skipped
            // here and rely on ButtonClicked, and every other control gets MouseClick.
            switch (action)
            {
                case ActionType.LeftClick:
                    if (target is Button)
                    {
                        CustomButton rb = target as CustomButton;
                        if (rb == null)
                        {
                            buttonClickHandler = new EventHandler(target_Click);
                            (target as Button).Click += buttonClickHandler;
                        }
                    }
                    else
                    {
                        singleClickHandler = new MouseEventHandler(target_MouseClick);
                        target.MouseClick += singleClickHandler;
                    }
                    break;
                case ActionType.RightClick:
                    singleClickHandler = new MouseEventHandler(target_MouseClick);
                    target.MouseClick += singleClickHandler;
                    break;
                case ActionType.DoubleLeftClick:
                    doubleClickHandler = new MouseEventHandler(target_DoubleMouseClick);
                    target.MouseDoubleClick += doubleClickHandler;
                    break;
            }
        }
        private void target_MouseClick(object sender, MouseEventArgs e)
        {
            // Clicks from other controls in the chain, or after detaching, are ignored.
            if (controlChain == null || controlChain.Count == 0 || controlChain[controlChain.Count - 1] != sender)
                return;

            // A MouseClick handler serves both LeftClick and RightClick, so the button pressed
            // decides which one it satisfies.
            if (action == ActionType.LeftClick && e.Button == System.Windows.Forms.MouseButtons.Left)
                ActionPerformed();

            if (action == ActionType.RightClick && e.Button == System.Windows.Forms.MouseButtons.Right)
                ActionPerformed();
        }
        private void target_DoubleMouseClick(object sender, MouseEventArgs e)
        {
            if (controlChain == null || controlChain.Count == 0 || controlChain[controlChain.Count - 1] != sender)
                return;

            if (action == ActionType.DoubleLeftClick && e.Button == System.Windows.Forms.MouseButtons.Left)
                ActionPerformed();
        }
        private void target_Click(object sender, EventArgs e)
        {
            if (controlChain == null || controlChain.Count == 0 || controlChain[controlChain.Count - 1] != sender)
                return;

            ActionPerformed();
        }
        private void ActionPerformed()
        {
            StopShowing();
        }

        /// <summary>
        /// For example "Panel\\OK" finds the child of Parent tagged "Panel", then its child tagged
        /// "OK", and returns both. Returns null if any level has no match or the match is hidden,
        /// so a dialog without that visible control fails.
        /// </summary>
        private List<Control> FindControl(string controlName)
        {
            List<Control> controlChain = new List<Control>();
            Control control = this.Parent;      // start at the parent control and look for any child with the same name. As soon as we fail to find one, we haev found a dialog with no such control, so return null
            string[] nameList = controlName.Split('\\');
            for (int i = 0; i < nameList.Length; i++)
            {
                Control res = null;
                foreach (Control child in control.Controls)
                {
                    if ((string)child.Tag == nameList[i])
                    {
                        if (!child.Visible) return null;                    // if in the chain it was not visible, fail

                        res = child;
                        break;
                    }
                }
                if (res == null) return null;
                controlChain.Add(res);
                control = res;
            }
            return controlChain;
        }

        private void SetLocation()
        {
            if (controlChain == null)
                return;
            // Worked values: theta 0 gives an offset of (-10, 10), pi/2 gives (-20, 20) and 3pi/2
            // gives (0, 0), so the arrow bobs along a diagonal.
            double d_sinT = Math.Sin(theta);
            Point offsetPos = new Point((int)(-10.0 * d_sinT - 10.0), (int)(10.0 * d_sinT + 10.0));
            Control control = controlChain[controlChain.Count - 1];
            if (control.Parent != null)
            {
                // The target's location is relative to its own parent, so it is taken to screen
                // coordinates and then into this marker's parent.
                Point p = control.Parent.PointToScreen(control.Location);
                // With the 39 pixel size this is 39 left and 29 down, so the arrowhead at the
                // top-right corner sits against the target's left edge.
                p.X -= Width;                                           // move left from the target control
                p.Y += 3 * Height / 4;                                    // and move down to place the marker beside the control

                if (Parent != null)
                {
                    p = Parent.PointToClient(p);
                    // Height / 2 is 19 by integer division, so at least half the marker stays
                    // inside the parent.
                    if (p.Y > Parent.Height - Height / 2)
                        p.Y = Parent.Height - Height / 2;               // if we are near the bottom of the client region, move it up, so it will be displayed fully
                }

                p.Offset(offsetPos);
                Location = p;
            }
        }

        private void DetachFromAll()
        {
            // Hides even when nothing is attached, so StopShowing and Dispose always leave the
            // marker invisible.
            Visible = false;
            if (controlChain == null) return;
            foreach (Control control in controlChain)
            {
                control.VisibleChanged -= visibleHandler;
                control.ParentChanged -= parentHandler;
            }
            Control target = controlChain[controlChain.Count - 1];
            switch (action)
            {
                case ActionType.LeftClick:
                    // For a custom button buttonClickHandler was never added to it, so this
                    // removal does nothing.
                    if (target is Button)
                        (target as Button).Click -= buttonClickHandler;
                    else
                        target.MouseClick -= singleClickHandler;

                    break;
                case ActionType.RightClick:
                    target.MouseClick -= singleClickHandler;
                    break;
                case ActionType.DoubleLeftClick:
                    target.MouseDoubleClick -= doubleClickHandler;
                    break;
            }
            // Clearing the chain makes later calls return early and lets ticker_Elapsed search for
            // the target again.
            controlChain = null;
        }

        private void c_VisibleChanged(object sender, EventArgs e)
        {
            // Starts true and is ANDed with each control, so the marker is shown only when every
            // control in the chain is visible.
            bool anyHidden = true;
            foreach (Control control in controlChain)
                anyHidden &= control.Visible;
            Visible = anyHidden;
        }
        /// <summary>
        /// A re-parented control may sit in a different place in the path, so the chain is dropped
        /// and the next tick searches again by name.
        /// </summary>
        private void c_ParentChanged(object sender, EventArgs e)
        {
            DetachFromAll();
        }

        private void ticker_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Eight steps of pi/4 reach 2pi, so at 100 ms a tick the motion repeats about every
            // 0.8 seconds.
            theta += Math.PI / 4.0;
            if (theta >= 2 * Math.PI)
                theta = 0.0;

            // StopShowing nulls targetName, which stops the timer here by not restarting it.
            if (targetName != null)
            {
                if (controlChain == null)
                {
                    controlChain = FindControl(targetName);
                    if (controlChain != null)
                    {
                        AttachToControlChain();
                        Visible = true;
                    }
                }
                SetLocation();
                ticker.Start();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The gradient fills the whole client area, but the Region clips painting to the arrow
            // shape.
            e.Graphics.FillRectangle(fillBrush, this.ClientRectangle);

            if (currentBitmap != null)
                e.Graphics.DrawImage(currentBitmap, this.ClientRectangle);
        }

        // sets an arrow shaped region on this control
        private void SetRegion()
        {
            // The outline runs along the top and right edges to form the arrowhead at the
            // top-right corner, then steps in along the diagonal to make a shaft running down to
            // the bottom-left.
            Point[] p = new Point[8];

            p[0] = new Point(0, 0);
            p[1] = new Point(39, 0);
            p[2] = new Point(39, 39);

            p[3]= new Point(26, 26);
            p[4] = new Point(13, 39);
            p[5] = new Point(0, 39);
            p[6] = new Point(0, 26);
            p[7] = new Point(13, 13);

            GraphicsPath gp = new GraphicsPath();
            gp.AddPolygon(p);
            Region r = new Region(gp);
            Region = r;
        }
    }
}
