using System;
using System.Reflection;
using TelveTix.CoreUI;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CorePrimitives;

namespace TelveTix.WidgetLibrary
{
	public class EnumEditor : Editor
	{
		public EnumEditor(UIStyle uistyle)
            : base()
		{
			VisualStyle = uistyle;
		}

		// Eligibility testing

		public override bool IsSupportedType(Type type)
		{
			return type.IsEnum;
		}

		// GetFriendlyName

		private string GetFriendlyName(Type type, string enumstring)
		{
            // Returns the DisplayAttribute name, or the field name when there is none. A value
            // that is no single field name, such as a combined flags value, gives an empty string.
            foreach (FieldInfo fi in type.GetFields())
            {
                if (enumstring == fi.Name)
                {
                    DisplayAttribute[] attr = (DisplayAttribute[])fi.GetCustomAttributes(typeof(DisplayAttribute), true);
                    if (attr != null && attr.Length > 0) return attr[0].DisplayName;
                    return fi.Name;
                }
            }
			return string.Empty;
		}

		// Convert to enum string

		private string ConvertToEnumString(Type type, string friendlyName)
		{
            // This is the reverse lookup. If two fields share a display name, the first one is
            // returned. With no match, the result is empty.
            foreach (FieldInfo fi in type.GetFields())
            {
                if (GetFriendlyName(type, fi.Name) == friendlyName)
                {
                    return fi.Name;
                }
            }
			return string.Empty;
		}

		// OnDataContextChange

		public override void OnDataContextChange(bool typechange)
		{
			object obj = ActiveDataContext;
			if (obj != null && string.Empty != Binding)
			{
				object node_value = DataBinding.PropertyInfo(obj, Binding).GetValue(obj, null);
				Type type = node_value.GetType();

				if (type.IsEnum)
				{
					EnumAttribute attrib = (EnumAttribute) DataBinding.GetAttribute(obj, Binding, typeof(EnumAttribute));
				
					// Enums with no attribute or the Generic category get a combo. Every other
					// category gets tabs.
					if (attrib == null || attrib.Category == EnumAttribute.EnumCategory.Generic)
					{
						// On a type change, the old control is removed so its items are rebuilt
						// for the new enum.
						if (typechange) Remove("combo");
						Combo combo = (Combo)FindChildById("combo");
						if (combo == null)
						{
							combo = new Combo();
							combo.Visible = true;

							foreach (FieldInfo fi in type.GetFields())
                            {
                                // This skips the enum's special value__ field, which is not a
                                // member.
                                if (!fi.IsSpecialName)
                                    combo.Add(GetFriendlyName(type, fi.Name));
                            }
 
							combo.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Full);
							combo.Id = "combo";
							combo.Changed += new ChangeHandler(combo_Changed);
							combo.Selected = GetFriendlyName(type, node_value.ToString());

							Add(combo);
						}

						combo.ReadProtect = ReadProtect;
						// Read protection and the selection are refreshed on every context change,
						// including when the control is reused.
						combo.Selected = GetFriendlyName(type, node_value.ToString());
					}
					else 
					{
						if (typechange) Remove("tabs");
						Tabs tabs = (Tabs)FindChildById("tabs");
						if (tabs == null)
						{
							tabs = new Tabs();
							tabs.Visible = true;

							foreach (FieldInfo fi in type.GetFields())
							{
								if (!fi.IsSpecialName) tabs.Add(GetFriendlyName(type, fi.Name));
							}

							tabs.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Full);
							tabs.Id = "tabs";
							tabs.Changed += new ChangeHandler(tabs_Changed);
							tabs.Selected = GetFriendlyName(type, node_value.ToString());

							Add(tabs);
						}

						tabs.ReadProtect = ReadProtect;
						tabs.Selected = GetFriendlyName(type, node_value.ToString());
					}
				}
			}
		}


        void combo_Changed(Node editor, bool ignore)
		{
			object obj = ActiveDataContext;
			bool modified = false;
			if (obj != null && string.Empty != Binding)
			{
				Combo combo = (Combo)editor;
				object node_value = DataBinding.PropertyInfo(obj, Binding).GetValue(obj, null);
				// The selected display name is turned back into the member's name before it is
				// set.
				DataBinding.SetProperty(obj, Binding, ConvertToEnumString(node_value.GetType(), combo.Selected.ToString()), out modified);
			}
			// The modified flag from SetProperty becomes the aggregate flag of the notification.
			NotifyChange(modified);
		}

        void tabs_Changed(Node editor, bool ignore)
		{
			object obj = ActiveDataContext;
			bool modified = false;
			if (obj != null && string.Empty != Binding)
			{
				Tabs tabs = (Tabs)editor;
				object node_value = DataBinding.PropertyInfo(obj, Binding).GetValue(obj, null);
				DataBinding.SetProperty(obj, Binding, ConvertToEnumString(node_value.GetType(), tabs.Selected.ToString()), out modified);
			}
			NotifyChange(modified);
		}
	}
}
