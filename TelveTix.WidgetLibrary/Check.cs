/*
 * Implements a toggle widget whose checked state is the Enabled property, shown through the
 * "checked" and "unchecked" activation tags of a skin loaded from check.xml or tab.xml. Left
 * clicks and the Return or Space keys flip that state and report it with NotifyChange. Hover,
 * press and focus events only switch the matching skin tags. ReadProtect blocks key toggling and
 * makes sub-hittesting return null.
 */
using System.ComponentModel;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CorePrimitives;

using System.Windows.Forms;

using TelveTix.CoreUI;

namespace TelveTix.WidgetLibrary
{
	/// <summary>
	/// Summary description for Check.
	/// </summary>
	public class Check : Editor
	{
		#region "Construction"
		
		public Check() : this(CheckStyle.Normal,string.Empty)
		{
		}
		
		/// <summary>
		/// Backing value for Enabled; starting at true means a new Check is shown as checked.
		/// </summary>
		bool enabled = true;
		
		public enum CheckStyle
		{
			Normal,
			Tab
		}
		
		public Check(CheckStyle style,string text)
		{
			switch (style)
			{
				case CheckStyle.Normal:
				default:
					LoadSkin(this,"check.xml","checkskin");
					break;
				case CheckStyle.Tab:
					LoadSkin(this,"tab.xml","checkskin");
					break;
			}
			
			// handle mouse and key events coming out of my skin tree
			MouseEnter += new MouseEnterHandler(Check_MouseEnter);
			MouseLeave += new MouseLeaveHandler(Check_MouseLeave);
			MouseDown += new MouseDownHandler(Check_MouseDown);
			MouseUp += new MouseUpHandler(Check_MouseUp);
			Click += new ClickHandler(Check_Click);
			KeyDown += new KeyHandler(Check_KeyDown);
			Subhittest +=new SubHittestHandler(Check_Subhittest);
			FocusChanged +=new FocusHandler(Check_FocusChanged);
			
			checkstyle = style;
			
			// Runs after LoadSkin so the checked and unchecked tags land on the skin just loaded.
			Enabled = enabled;
			TabStop = true;
			
			Text = text;
		}
		#endregion
		
		/// <summary>
		/// This is the checked state: true turns "checked" on and "unchecked" off, false does the
		/// reverse, and then the widget repaints.
		/// </summary>
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			
			set
			{
				enabled = value;
				ToggleActivationTags("checked",value);
				ToggleActivationTags("unchecked",!value);
				this.Invalidate();
			}
		}
		
		public string Text
		{
			get
			{
				// The text lives in the skin node with id "text". If the skin has none, get
				// returns empty and set does nothing.
				TextNode tnd = (TextNode)Skin.FindChildById("text");
				if (tnd==null)
					return string.Empty;
				return tnd.Text;
			}
			set
			{
				TextNode tnd = (TextNode)Skin.FindChildById("text");
				if (tnd!=null)
					tnd.Text = value;
			}
		}
		
		Check.CheckStyle checkstyle;
		
		protected override void DrawFocus(CoreGraphics.GraphicsState gs)
		{
			switch (checkstyle)
			{
				case CheckStyle.Normal :
					base.DrawFocus(gs);
					break;
				default :
					// draw nothing; panel will show color
					break;
			}
		}
		
		void Check_FocusChanged(bool gained)
		{
			ToggleActivationTags("focus",gained);
		}
		
		void Check_MouseEnter(Node hit)
		{
			ToggleActivationTags("hover",true);
		}
		
		void Check_MouseLeave()
		{
			ToggleActivationTags("hover",false);
		}
		
		void Check_MouseDown(Widget.MouseState ms)
		{
			if (ms.LeftButton)
				ToggleActivationTags("pressed",true);
		}
		
		void Check_MouseUp()
		{
			ToggleActivationTags("pressed",false);
		}
		
		void Check_Click(Node hit,bool right)
		{
			if (!right)
			{
				// Only left clicks toggle; NotifyChange(false) reports the change without flagging
				// it as a peer modifier.
				Enabled = !enabled;
				this.NotifyChange(false);
			}
		}

		private Node Check_Subhittest(Node subnode)
		{
			if (this.ReadProtect)
				return null;
			
			return subnode;
		}
		
		void Check_KeyDown(KeyEventArgs e)
		{
			if (this.ReadProtect)
				return;
			
			switch (e.KeyCode)
			{
				case Keys.Return:
				case Keys.Space:
					Enabled = !Enabled;
					this.NotifyChange(false);
					e.Handled = true;
					break;
			}
		}
	}
}
