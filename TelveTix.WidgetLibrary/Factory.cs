/*
 * Picks the editor widget for a property type, testing bool, double, enums and CanvasNode first
 * and falling back to a string editor or a nested object editor.
 */
using System;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreUI;

namespace TelveTix.WidgetLibrary
{
	/// <summary>
	/// Summary description for Factory.
	/// </summary>
	public class Factory
	{
		public Factory()
		{
		}

		public static Editor CreateObjectEditor(Type type,bool modifiable,Editor.UIStyle uistyle)
		{
			Editor ed = null;

			if (type.FullName == typeof(bool).FullName)
				ed = new BooleanEditor(uistyle);
			else if (type.FullName == typeof(double).FullName)
				ed = new NumericEditor(uistyle);
			else if (type.IsEnum)
				ed = new EnumEditor(uistyle);
			else if (type.FullName == typeof(CanvasNode).FullName)
				ed = new CanvasEditor(uistyle);
			else if (!modifiable || type.IsValueType || type.IsArray || type.FullName == typeof(string).FullName)
				ed = new StringEditor(uistyle,type);
			else
				ed = new MetaObjectEditor(uistyle,type);

			return ed;
		}
	}
}
