using System;

using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CorePrimitives;
using TelveTix.CoreUI;

namespace TelveTix.WidgetLibrary
{
	// Represents an editor to edit a boolean property using a check box
	public class BooleanEditor: Editor
	{
		private string			label			= string.Empty;

		public BooleanEditor(UIStyle uistyle): base()
		{
            base.VisualStyle		= uistyle;
		}

		
		public BooleanEditor(string binding, string label, UIStyle uistyle): base()
		{
			// setup binding
			base.Binding	= binding;
			
			// save label
			this.label		= label;

            base.VisualStyle		= uistyle;
		}
		
		// Returns or sets the label that this editor should use.
		public string Label
		{
			get { return this.label; }
			set { this.label		= value; }
		}
		
		
		// Returns text representation for the specified use state.
		private string GetText(bool state)
		{
			// The state is not used. The label is shown for either state, and with no label the
			// text is empty.
			if (label!=string.Empty)
				return label;
	
			return string.Empty;
		}


		// Returns a value indicating whether the type specified is supported by this editor
		public override bool IsSupportedType(Type type)
		{
			return type == typeof(Boolean);
		}


		// Refresh the currently displayed content
		public override void OnDataContextChange(bool typechange)
		{
			// load current data object
			object activeObject		= this.ActiveDataContext;
			// Without a data context or a binding, any existing check box is left as it is.
			if ((null!=activeObject) && (string.Empty!=base.Binding))
			{
				// reuse an existing editor
				Check editor			= (Check)base.FindChildById("booleanEditor");
				if (null==editor)
				{
					// create the check box
					editor						= new Check();
					editor.Visible				= true;
					editor.Box.ContentRectangle	= new LayoutRectangle(LayoutRectangle.Preset.Full);
					editor.Id					= "booleanEditor";
					editor.Changed				+=new ChangeHandler(check_Changed);
					base.Add(editor);
				}

				// fetch the current value
				bool value					= (bool)DataBinding.PropertyInfo(activeObject, base.Binding).GetValue(activeObject, null);
				
				// update read-only setting
				editor.ReadProtect			= base.ReadProtect;

				// show the current state
				editor.Enabled				= value;
				editor.Text					= GetText(value);
			}
		}
		

		// Handles a check state change
		private void check_Changed(Node editor, bool ignore)
		{
			// load current data object
			object activeObject		= this.ActiveDataContext;
			bool aggregate			= false;
			if ((null!=activeObject) && (string.Empty!=base.Binding))
			{
				// fetch editor
				Check checkEditor		= (Check)editor;

				// change value of property
				bool value					= (bool)DataBinding.SetProperty(activeObject, base.Binding, checkEditor.Enabled, out aggregate);
				
				// take new value
				if (value!=checkEditor.Enabled)
					checkEditor.Enabled		= value;
				else
				{
					checkEditor.Text		= GetText(checkEditor.Enabled);
						
					// determine whether this change implies a peer modifier change
					aggregate					= DataBinding.IsPeerModifier(activeObject, base.Binding);
				}
			}

			// distribute notification
			base.NotifyChange(aggregate);
		}
	}
}
