/*
 * Edits a string property of the active data context by choosing one value from a fixed list,
 * shown either as a Combo or as Tabs. The choice comes from the StringListAttribute on the bound
 * property. The list is filled through ClearList and AddListItem and is copied into the child
 * control only when that control is first built in OnDataContextChange. After that, value_Changed
 * writes each new selection back to the bound property as a string and reports whether anything
 * was modified.
 */
using System;
using System.Collections;
using TelveTix.CoreUI;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CorePrimitives;

namespace TelveTix.WidgetLibrary
{
    public class StringListEditor : Editor
    {
        public StringListEditor(UIStyle uistyle)
            : base()
        {
			VisualStyle = uistyle;
        }

        /// <summary>
        /// Candidate strings. Changes made after the child control exists do not reach it until it
        /// is rebuilt.
        /// </summary>
        private ArrayList list = new ArrayList();

        // Eligibility testing

		public override bool IsSupportedType(Type type)
		{
			// True for string and for any type string can be assigned to, such as object.
			return type.IsAssignableFrom(typeof(string));
		}

        // ClearList, AddListItem

        public void ClearList()
        {
            list.Clear();
        }

        public void AddListItem(string item)
        {
            list.Add(item);
        }


        // Change Handling

        void value_Changed(Node editor, bool ignore)
        {
            // With no context or no binding, nothing is written and NotifyChange still runs with
            // modified = false.
            object obj = ActiveDataContext;
            bool modified = false;
            if (obj != null && string.Empty != Binding)
            {
                object node_value = null;
                // Any editor that is not a Combo is treated as Tabs, since those are the only two
                // children this class creates.
                if (editor is Combo)
                {
                    node_value = ((Combo)editor).Selected;
                }
                else 
                {
                    node_value = ((Tabs)editor).Selected;
                }

                DataBinding.SetProperty(obj, Binding, node_value.ToString(), out modified);
            }
            NotifyChange(modified);
        }

        // OnDataContextChange

        public override void OnDataContextChange(bool typechange)
        {
            object obj = ActiveDataContext;
            if (obj != null && string.Empty != Binding)
            {
                // Reads the current property value as text. It is used below to preselect the
                // matching entry.
                object node_value = System.Convert.ToString(DataBinding.PropertyInfo(obj, Binding).GetValue(obj, null));
                StringListAttribute attrib = (StringListAttribute) DataBinding.GetAttribute(obj, Binding, typeof(StringListAttribute));
              
                // A missing attribute, or the Generic category, uses a drop-down combo. Every
                // other category uses tabs.
                if (attrib == null || attrib.Category == StringListAttribute.StringListCategory.Generic)
                {
                    // On a type change, the old child is removed so that it is rebuilt from the
                    // current list.
                    if (typechange) Remove("combo");
                    Combo combo = (Combo)FindChildById("combo");
                    if (combo == null)
                    {
                        combo = new Combo();
                        combo.Visible = true;

                        foreach (string s in list)
                        {
                            combo.Add(s);
                        }
 
                        combo.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Full);
                        combo.Id = "combo";
                        combo.Changed += new ChangeHandler(value_Changed);
                        // Selected is set before the change handler is attached to the tree, and
                        // again below on every call. The second set refreshes an existing control
                        // when the context changes.
                        combo.Selected = node_value.ToString();

                        Add(combo);
                    }

                    // Mirrors the editor's read protection onto the child control on every context
                    // change.
                    combo.ReadProtect = ReadProtect;
                    combo.Selected = node_value.ToString();
                }
                else 
                {
                    if (typechange) Remove("tabs");
                    Tabs tabs = (Tabs)FindChildById("tabs");
                    if (tabs == null)
                    {
                        tabs = new Tabs();
                        tabs.Visible = true;

                        foreach (string s in list)
                        {
                            tabs.Add(s);
                        }
 
                        tabs.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Full);
                        tabs.Id = "tabs";
                        tabs.Changed += new ChangeHandler(value_Changed);
                        tabs.Selected = node_value.ToString();

                        Add(tabs);
                    }

                    tabs.ReadProtect = ReadProtect;
                    tabs.Selected = node_value.ToString();
                }
            }

        }
    }
}
