/*
 * A horizontal slider whose Position is a fraction from 0 to 1. Setting it moves the thumb node of
 * the loaded skin and resizes the fill node according to ExtendedStyle. Mouse, drag, keyboard and
 * double-click handlers all compute a new value, clamp it to 0..1 through Macro.bound, assign it
 * to Position and then raise Changed themselves, because the setter never raises it. MouseEnter
 * records whether the pointer is on the thumb or the track, and the mouse-down and drag handlers
 * act only on that state. With LiveNotify off, keyboard steps are counted and reported once on
 * key-up.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreUI;
using TelveTix.CorePrimitives;

namespace TelveTix.WidgetLibrary
{
    public class Trackbar : Widget
	{

        /// <summary>
        /// Fill mode. Setting it to Hue switches the skin's hue activation tag.
        /// </summary>
        private TrackbarStyle extStyle = TrackbarStyle.FillLeft;
        public TrackbarStyle ExtendedStyle { 
            set { extStyle = value; ToggleActivationTags("hue", extStyle == TrackbarStyle.Hue); } 
            get { return extStyle; } 
        }


		public enum TrackbarStyle
		{
			Normal,			// Typical left-anchored trackbar
			FillLeft,		// Trackbar where the left fill represents the current value
			FillRight,		// Trackbar where the right fill represents the current value
			Balance,		// Fills on both sides
			Hue				// Special HSI
		}

        public Trackbar()
        {
            LoadSkin(this, "trackbar.xml", "trackbarskin");

            MouseEnter += new MouseEnterHandler(Trackbar_MouseEnter);
            MouseLeave += new MouseLeaveHandler(Trackbar_MouseLeave);
            DoubleClick += new DoubleClickHandler(Trackbar_DoubleClick);
            MouseDown += new MouseDownHandler(Trackbar_MouseDown);
            MouseUp += new MouseUpHandler(Trackbar_MouseUp);
            KeyDown += new KeyHandler(Trackbar_KeyDown);
            KeyUp += new KeyHandler(Trackbar_KeyUp);
            BeginDrag += new BeginDragHandler(Trackbar_BeginDrag);
            EndDrag += new EndDragHandler(Trackbar_EndDrag);
            Drag += new DragHandler(Trackbar_Drag);
            Subhittest += new SubHittestHandler(Trackbar_Subhittest);
            ReadProtectionChanged += new ReadProtectionChangeHandler(Trackbar_ReadProtectionChanged);

            TabStop = true;
        }

        // Quantization
        private double quantum;
        /// <summary>
        /// Step size. A value of 0 or less means no snapping.
        /// </summary>
        public double Quantum 
        {
            get { return quantum; }
            set { quantum = value; }
        }

        // Neutral
        private double neutral;
        /// <summary>
        /// The value the thumb returns to on a double-click. It goes through the Position setter,
        /// so it is quantized.
        /// </summary>
        public double Neutral
        {
            get { return neutral; }
            set { neutral = value; }
        }

        // Position
        private double position;
        /// <summary>
        /// Callers clamp to 0..1 before assigning. The setter itself does not clamp.
        /// </summary>
        public double Position
        {
            get { return position; }
            set 
            {
                if (quantum > 0)
                {
                    // Snaps to the nearest multiple of quantum. With quantum 0.25, 0.6 becomes
                    // 0.5. Math.Round rounds halves to even, so 0.625 also becomes 0.5.
                    position = Math.Round(value / quantum) * quantum;
                }
                else
                {
                    position = value;
                }

                CanvasNode thumb = (CanvasNode)Skin.FindChildById("thumb");
                LayoutValue thumbleft = new LayoutValue(position, LayoutValue.UnitType.Percent);
                // Shifts the thumb left by half its own width, in the thumb's own width units, so
                // that its centre sits on the position.
                thumbleft.Offset = - thumb.Box.ContentRectangle.Width.Value / 2;
                thumbleft.OffsetType = thumb.Box.ContentRectangle.Width.Type;
                thumb.Box.ContentRectangle.Left = thumbleft;

                if (extStyle == TrackbarStyle.FillLeft)
                {
                    CanvasNode fill = (CanvasNode)Skin.FindChildById("fill");
                    // A fill with near-zero width is hidden rather than drawn.
                    if (position < 0.00001)
                    {
                        fill.Visible = false;
                    }
                    else
                    {
                        fill.Visible = true;
                        fill.Box.ContentRectangle.Width.Value = position;
                    }
                }
                else if (extStyle == TrackbarStyle.FillRight)
                {
                    CanvasNode fill = (CanvasNode)Skin.FindChildById("fill");
                    // Fills from the thumb to the right edge. For example, 0.3 gives Left 0.3 and
                    // Width 0.7. The fill is hidden at 1.
                    if (position < 1)
                    {
                        fill.Visible = true;
                        fill.Box.ContentRectangle.Left.Value = position;
                        fill.Box.ContentRectangle.Width.Value = 1.0 - position;
                    }
                    else
                    {
                        fill.Visible = false;
                    }
                }
                else if (extStyle == TrackbarStyle.Balance)
                {
                    CanvasNode fill = (CanvasNode)Skin.FindChildById("fill");

                    fill.Visible = true;
                    // Fills between the centre and the thumb on either side. For example, 0.3
                    // gives Left 0.3 and Width 0.2, and 0.8 gives Left 0.5 and Width 0.3. The tiny
                    // minimum width keeps it non-zero at exactly 0.5.
                    double dLeft = Macro.min(0.5, position);
                    double dRight = Macro.max(0.5, position);
                    fill.Box.ContentRectangle.Left.Value = dLeft;
                    fill.Box.ContentRectangle.Width.Value = Macro.max(dRight - dLeft, 0.00001);
                }

                // Normal and Hue styles leave the fill untouched and only move the thumb.
                Invalidate();
                UpdateLayout();
            }
        }
        
        // LiveNotify
        private bool liveNotify;
        /// <summary>
        /// When true, Changed fires on every drag step and key press. Otherwise it fires at drag
        /// end or key release.
        /// </summary>
        public bool LiveNotify
        {
            get { return liveNotify; }
            set { liveNotify = value; }
        }

        // Changed
        private double positionSaved;
		public delegate void ChangeHandler(Trackbar trackbar);
		private ChangeHandler changeHandlers = null;
		public event ChangeHandler Changed
		{
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add 
			{
				changeHandlers += value;
			}
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove  
			{
				changeHandlers -= value;
			}
		}


        private bool hitThumb = false;
        private bool hitTrack = false;

        private void Trackbar_MouseEnter(Node hit)
        {
            ToggleActivationTags("hover", true);

            // Only the thumb and track sub-nodes affect behaviour. Any other hit clears both
            // flags.
            hitThumb = hit.Id == "thumb";
            hitTrack = hit.Id == "track";

            if (hitThumb) ToggleActivationTags("thumbhover", true);
        }

        private void Trackbar_MouseLeave()
        {
            ToggleActivationTags("hover", false);

            if (hitThumb)
            {
                ToggleActivationTags("thumbhover", false);
                hitThumb = false;
            }
            hitTrack = false;
        }

        private void Trackbar_MouseDown(MouseState ms)
        {
            if (hitTrack && ms.LeftButton)
            {
                CanvasNode cnode = (CanvasNode)Skin.FindChildById("track");
                PointF ptLocal = cnode.Convert(new Point(ms.X, ms.Y), Node.ConversionMask_HostToNode);
                // Converts the click to track-local coordinates and takes it as a fraction of the
                // track width. With a 200 px track, a click at x = 50 gives 0.25.
                Position = Macro.bound((double)(ptLocal.X / cnode.Dimensions.Width), 0, 1);

                if(changeHandlers!=null) changeHandlers(this);

                // Since I want the thumb to snap under the cursor for quick positioning, but I want the user to maintain
                // control with the cursor on the thumb, a Trackbar_MouseDown on the track fakes a thumb mouse down so
                // that we get correct behavior.

                Trackbar_MouseEnter((CanvasNode)Skin.FindChildById("thumb"));
            }
        }

        private void Trackbar_MouseUp()
        {
        }

        /// <summary>
        /// Thumb drags only. A drag that starts on the track works because MouseDown has already
        /// set hitThumb.
        /// </summary>
        private void Trackbar_Drag(Point ptDelta, MouseState ms)
        {
            if (hitThumb)
            {
                CanvasNode track = (CanvasNode)Skin.FindChildById("track");
                // Offset in pixels over the track width, added to the saved start. A saved 0.4
                // plus 30 px on a 300 px track gives 0.5.
                Position = Macro.bound(positionSaved + (double)ptDelta.X / (double)track.Dimensions.Width, 0, 1);

                if (liveNotify && changeHandlers != null) changeHandlers(this);
            }
        }

        private void Trackbar_BeginDrag(Node hit)
        {
            if (hitThumb)
            {
                positionSaved = position;
            }
        }

        /// <summary>
        /// Notifies at the end of a thumb drag whether or not live notification is on. Cancel
        /// restores the start value first.
        /// </summary>
        private void Trackbar_EndDrag(bool cancel)
        {
            if (hitThumb)
            {
                if (cancel) Position = positionSaved;
                if (changeHandlers != null) changeHandlers(this);
            }
        }

        private Node Trackbar_Subhittest(Node subnode)
        {
            // Under read protection no sub-node is hit, so the thumb and track get no mouse
            // handling.
            if (ReadProtect) return null;
            return subnode;
        }

        private void Trackbar_ReadProtectionChanged(bool readprotect)
        {
            ToggleActivationTags("readprotect", readprotect);
        }

        private void Trackbar_KeyDown(KeyEventArgs e)
        {
            if (ReadProtect) return;

            CanvasNode track = (CanvasNode)Skin.FindChildById("track");
            double dWidth = track.Dimensions.Width;
            double delta = 0.0;

            switch(e.KeyCode)
            {
                case Keys.Left:
                    // Arrow keys step by one quantum, or by one pixel's worth of track when there
                    // is no quantum.
                    if (quantum > 0)
                        delta = -quantum;
                    else
                        delta = -1/dWidth;
                    break;

                case Keys.Right:
                    if (quantum > 0)
                        delta = quantum;
                    else
                        delta = 1/dWidth;
                    break;

                case Keys.PageUp:
                    // Page keys step by about a tenth of the range, rounded up to whole quanta.
                    // Quantum 0.03 gives ceil(3.33) = 4 steps, so 0.12. Without a quantum the step
                    // is exactly 0.1. PageUp decreases the value.
                    if (quantum > 0)
                        delta = -Math.Ceiling(1/quantum / 10) * quantum;
                    else
                        delta = -dWidth / 10 / dWidth;
                    break;

                case Keys.PageDown:
                    if (quantum > 0)
                        delta = Math.Ceiling(1/quantum / 10) * quantum;
                    else
                        delta = dWidth / 10 / dWidth;
                    break;
            }

            if (delta != 0)
            {
                Position = Macro.bound(Position + delta, 0, 1);
                // Without live notification, key steps are counted so that KeyUp can send a single
                // notification.
                if (liveNotify && changeHandlers != null) 
                    changeHandlers(this);
                else
                    missedNotifications++;
            }
        }

        private void Trackbar_KeyUp(KeyEventArgs e)
        {
            // Sends one notification for all the steps taken while the key was held, then resets
            // the counter.
            if (!liveNotify && missedNotifications > 0)
            {
                if (changeHandlers != null) changeHandlers(this);
                missedNotifications = 0;
            }
        }


        private void Trackbar_DoubleClick(Node hit)
        {
            // Only a double-click on the thumb resets the value.
            if (hit.Id == "thumb")
            {
                Position = neutral;
                if (changeHandlers != null) changeHandlers(this);
            }
        }

        int missedNotifications = 0;
	}
}
