/*
 * Shows one tab-style Check per added object inside the skin's "client" node and tracks which
 * object is selected. Each tab's id is "check_" plus the object's list index, so Selected finds
 * the tab for an object by its list position. The newly selected tab is Enabled and the previous
 * one is disabled. When a tab reports a change, its text is compared with each object's ToString
 * and the first match is selected. Objects with equal text therefore always resolve to the
 * earliest of them.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;
using TelveTix.CoreUI;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;

namespace TelveTix.WidgetLibrary
{
	public class Tabs : Editor
	{
		private object selected = null;

		private ArrayList list = new ArrayList();


		public Tabs( )
		{
			LoadSkin(this, "tabcontainer.xml", "tabcontainerskin");

			Subhittest += new SubHittestHandler(Tabs_Subhittest);
		}



		public object Selected
		{
			get{ return selected; }
			set
			{
				// Is -1 when nothing is selected yet. No "check_-1" node exists, so nothing is
				// disabled.
				int deactivate = (selected == null) ? -1 : list.IndexOf(selected);

				int activate = list.IndexOf(value);
				// A value that was never added is ignored, and the current selection stays.
				if (activate >= 0)
				{
					selected = value;
					CanvasNode client = (CanvasNode) Skin.FindChildById("client");
					if (client != null)
					{
						Check checkDeactivate = ((Check) client.FindChildById("check_" + deactivate.ToString(CultureInfo.InvariantCulture)));
						Check checkActivate = ((Check) client.FindChildById("check_" + activate.ToString(CultureInfo.InvariantCulture)));
						if (checkDeactivate != null){ checkDeactivate.Enabled = false; }
						if (checkActivate != null){ checkActivate.Enabled = true; }
					}
				}
			}
		}

		public void Add( object obj )
		{
			CanvasNode client = (CanvasNode) Skin.FindChildById("client");
			if (client != null)
			{
				Check check = new Check(Check.CheckStyle.Tab, obj.ToString());
				// The count is read before the object is appended, so the first tab is "check_0",
				// the second "check_1", and so on.
				check.Id = "check_" + list.Count.ToString();
				check.Visible = true;
				check.Enabled = false;

				double spacing = 0;
				LayoutFrame frame = new LayoutFrame(0, spacing, 0, 0, LayoutValue.UnitType.Pixel);
				
				LayoutRectangle content = new LayoutRectangle();
				content.Width = new LayoutValue(10, LayoutValue.UnitType.Pixel, -spacing, LayoutValue.UnitType.Pixel);
				content.Height = new LayoutValue(1, LayoutValue.UnitType.Percent);

				check.Box.Min = new LayoutSize(4, 1, LayoutValue.UnitType.Pixel);
				check.Box.Inlined = true;
				check.Box.ContentRectangle = content;
				check.Box.Margin = frame;
				check.Changed += new Editor.ChangeHandler(check_Changed);

				client.Add(check);
			}

			list.Add(obj);
		}

		private Node Tabs_Subhittest( Node subnode )
		{
			// While read-protected, returning null drops hits on the tab nodes.
			if (ReadProtect){ return null; }
			return subnode;
		}

		private void check_Changed( Node editor, bool peerModifierChanged )
		{
			Check check = (Check) editor;

			IEnumerator i = list.GetEnumerator();
			while (i.MoveNext())
			{
				if (i.Current.ToString() == check.Text)
				{
					this.Selected = i.Current;
					NotifyChange(false);
					break;
				}
			}
		}
	}
}
