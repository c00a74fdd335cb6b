/*
 * Edits a bound property as text. A single child TextEdit shows the property's string form
 * whenever the data context changes. Text the user commits is written back through
 * DataBinding.SetProperty, and the peer flag from that call is passed to NotifyChange. The editor
 * and its child are read-protected when the property type's converter cannot convert from a
 * string.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using TelveTix.CoreUI;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CorePrimitives;

namespace TelveTix.WidgetLibrary
{
	public class StringEditor : Editor
	{
		private Type datatype;



		public StringEditor( Editor.UIStyle uistyle, Type type )
		{
			VisualStyle = uistyle;

			datatype = type;

			TextEdit tedit = new TextEdit();
			tedit.Id = "stringeditor";
			tedit.TextChanged += new TextEdit.ChangeHandler(tedit_TextChanged);
			Add(tedit);
		}

		public override bool IsSupportedType( Type type )
		{
			// Accepts the type given at construction and any type assignable to it, such as a
			// derived class.
			return datatype.IsAssignableFrom(type);
		}

		public override void OnDataContextChange( bool typechange )
		{
			object obj = this.ActiveDataContext;
			if (obj != null && String.Empty != this.Binding)
			{
				String s = String.Empty;
				PropertyInfo pi = DataBinding.PropertyInfo(obj, this.Binding);
				if (pi != null)
				{
					object val = pi.GetValue(obj, null);
					// A null property value shows as an empty string.
					if (val != null){ s = val.ToString(); }    

					TextEdit tedit = ((TextEdit) this.Find("stringeditor"));
					tedit.Visible = true;
					tedit.Text = s;
					tedit.Box.ContentRectangle = new CoreGraphics.Layout.LayoutRectangle(CoreGraphics.Layout.LayoutRectangle.Preset.Full);

					TypeConverter cv = System.ComponentModel.TypeDescriptor.GetConverter(pi.PropertyType);
					// A type whose TypeConverter rejects String input is still shown, but it
					// cannot be edited.
					this.ReadProtect = (!cv.CanConvertFrom(typeof(String)));
					tedit.ReadProtect = this.ReadProtect;
				}
			}
		}

		private void tedit_TextChanged( TextEdit tedit )
		{
			object obj = this.ActiveDataContext;
			bool peerChanged = false;
			if (obj != null && String.Empty != this.Binding)
			{
				DataBinding.SetProperty(obj, this.Binding, tedit.Text, out peerChanged);
			}
			NotifyChange(peerChanged);
		}
	}
}
