/*
 * Builds a form that edits the public properties of the active data context, found through
 * reflection and each property's DisplayAttribute. GetPropertyGroups sorts the properties into
 * pages by category, and GetActiveProperties picks the page named by ActivePropertyPage.
 * OnDataContextChange fills the skin's "client" node with label_i and editor_i children made by
 * Factory, plus a page_selector when there is more than one page. Later context changes only
 * rebind those children, while a page switch or type change rebuilds them. Drags that start on
 * "grabber" resize the editor.
 */
using System;
using System.ComponentModel;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CorePrimitives;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;
using System.Collections;
using TelveTix.CoreUI;

namespace TelveTix.WidgetLibrary
{
	/// <summary>
	/// Summary description for MetaObjectEditor.
	/// </summary>
	public class MetaObjectEditor : Editor
	{
		public delegate void CommandHandler(string id,Node node);
		public event CommandHandler Command;

		/// <summary>
		/// Set only while a drag that began on the grabber is in progress; sizeSaved holds
		/// Dimensions from that drag's start.
		/// </summary>
		bool resizing = false;
		SizeF sizeSaved;
		Type datatype;

		public MetaObjectEditor(Editor.UIStyle uistyle,Type type)
		{
			VisualStyle = uistyle;
			datatype = type;

			switch (VisualStyle)
			{
				case Editor.UIStyle.System:
					LoadSkin(this,"object.dialog.xml","dialog");
					break;
				default:
					LoadSkin(this,"client clean.xml","clientwindow");
					break;
			}

			Click += new ClickHandler(MetaObjectEditor_Click);
			BeginDrag += new BeginDragHandler(MetaObjectEditor_BeginDrag);
			Drag += new DragHandler(MetaObjectEditor_Drag);
			EndDrag += new EndDragHandler(MetaObjectEditor_EndDrag);
			MouseEnter += new MouseEnterHandler(MetaObjectEditor_MouseEnter);
			MouseLeaveEx += new MouseLeaveHandlerEx(MetaObjectEditor_MouseLeaveEx);
		}

		public override bool IsSupportedType(Type type)
		{
			// Accepts the type given at construction or any type assignable to it.
			// OnDataContextChange uses this to check that an editor found by id matches its
			// property.
			return datatype.IsAssignableFrom(type);
		}

		public string Title
		{
			get
			{
				TextNode tn = (TextNode)Skin.FindChildById("title");
				if (tn!=null)
					return tn.Text;
				return string.Empty;
			}
			set
			{
				TextNode tn = (TextNode)Skin.FindChildById("title");
				if (tn!=null)
				{
					tn.Text = value;

					TextNode tn1 = (TextNode)Skin.FindChildById("titleEcho");
					if (tn1!=null)
						tn1.Text = value;
				}
			}
		}

		string propertyGroupName = string.Empty;

		[PeerModifier(),StringList(StringListAttribute.StringListCategory.PropertyTab)]
		public string ActivePropertyPage
		{
			get
			{
				return propertyGroupName;
			}
			set
			{
				// Stores the name only. The page is rebuilt by page_Changed or the next
				// OnDataContextChange, which falls back to the first page if no group has this
				// name.
				propertyGroupName = value;
			}
		}

		DisplayAttribute GetDisplayAttribute(PropertyInfo prop)
		{
			Object[] metalist = prop.GetCustomAttributes(typeof(DisplayAttribute),true);
			if (metalist!=null && metalist.Length>0)
				return (DisplayAttribute)metalist[0];
			return null;
		}

		class PropertyGroup
		{
			public PropertyGroup(string name)
			{
				this.name = name;
			}
			public ArrayList Properties
			{
				get
				{
					return properties;
				}
			}

			string name = string.Empty;
			public string Name
			{
				get
				{
					return name;
				}
				set
				{
					name = value;
				}
			}
			ArrayList properties = new ArrayList();
		}

		/// <summary>
		/// Shows only readable properties not typed as object whose DisplayAttribute Tags are not
		/// in ParameterMaskTags. Groups keep the order in which their category is first met, and
		/// properties in category "*" are appended to every group. For example, A in "Layout", B in
		/// "*" and C in "Color" give Layout [A, B] and Color [C, B].
		/// </summary>
		PropertyGroup[] GetPropertyGroups(object datacontext)
		{
			ArrayList grouplist = new ArrayList();
			Type type = datacontext.GetType();
			ArrayList ungrouped = new ArrayList();

			PropertyInfo[] props = type.GetProperties();
			foreach (PropertyInfo prop in props)
			{
				if (prop.CanRead && prop.PropertyType.FullName != typeof(object).FullName)
				{
					DisplayAttribute dispattrib = GetDisplayAttribute(prop);
					if (dispattrib!=null && !ParameterMaskTags.Contains(dispattrib.Tags))
					{
						if (dispattrib.Category.ToString()=="*")
							ungrouped.Add(prop);
						else
						{
							PropertyGroup grp = null;
							foreach (PropertyGroup g in grouplist)
							{
								if (g.Name == dispattrib.Category.ToString())
								{
									grp = g;
									break;
								}
							}
							if (grp == null)
							{
								grp = new PropertyGroup(dispattrib.Category.ToString());
								grouplist.Add(grp);
							}
							
							grp.Properties.Add(prop);
						}
					}
				}
			}

			// catch-all properties alone still need a page to show them on
			if (grouplist.Count==0 && ungrouped.Count>0)
				grouplist.Add(new PropertyGroup(string.Empty));

			foreach (PropertyInfo prop in ungrouped)
			{
                foreach (PropertyGroup grp in grouplist)
				{
					grp.Properties.Add(prop);
				}
			}

			return (PropertyGroup[])grouplist.ToArray(typeof(PropertyGroup));
		}

		/// <summary>
		/// Returns the group named activePage, else the first group, else a new group with an empty
		/// name, so callers always get a group.
		/// </summary>
		PropertyGroup GetActiveProperties(PropertyGroup[] propertyGroups,string activePage)
		{	
			if (propertyGroups.Length>0)
			{
				foreach (PropertyGroup grp in propertyGroups)
				{
					if (grp.Name == activePage)
						return grp;
				}
				return propertyGroups[0];
			}
			
			// still show something!?
			return new PropertyGroup(string.Empty);
		}


		void ApplyStyleSheet(TextEdit label,Editor editor,bool readprotect,double extraBottomMargin,DisplayAttribute displayAttrib)
		{
			// Measures are in em. topclpad is 0.5 under the System style and 0 otherwise, so the
			// editor width below is 100% minus 1em under System and the full 100% otherwise. The
			// bottom value is 0.5 plus extraBottomMargin, so the page selector, passed 1, gets
			// 1.5.
			double topclpad = this.VisualStyle==UIStyle.System ? 0.5 : 0;
			double bottomclpad = 0.5+extraBottomMargin;
			double separation = 0.0;

			LayoutFrame labelmargin = new LayoutFrame(0,topclpad,bottomclpad,topclpad+separation,LayoutValue.UnitType.Em);
			LayoutFrame editormargin = new LayoutFrame(0,topclpad,bottomclpad,topclpad+separation,LayoutValue.UnitType.Em);

			LayoutRectangle labelrect = new LayoutRectangle();
			LayoutRectangle editorrect = new LayoutRectangle();

			labelrect.Width  = new LayoutValue(9.5,LayoutValue.UnitType.Em);
			labelrect.Height = new LayoutValue(2.0,LayoutValue.UnitType.Em);

			editorrect.Width  = new LayoutValue(1.0,LayoutValue.UnitType.Percent,-((topclpad*2)+separation),LayoutValue.UnitType.Em);
			editorrect.Height = new LayoutValue(2.0,LayoutValue.UnitType.Em);

			editor.Box.Min = new TelveTix.CoreGraphics.Layout.LayoutSize(18,2,LayoutValue.UnitType.Em);

			// Nested object editors are laid out as blocks rather than inline. A "topleading"
			// entry in their DisplayAttribute tags switches on the activation tag of the same
			// name.
			if (editor is MetaObjectEditor)
			{
				editor.Box.Inlined = false;
				if (displayAttrib!=null && displayAttrib.Tags!=string.Empty)
				{
					Tags atags = new Tags(displayAttrib.Tags);
					if (atags.Contains("topleading"))
						editor.ToggleActivationTags("topleading",true);
				}
					
			}
			else
				editor.Box.Inlined = true;

			if (label!=null)
			{
				label.Box.ContentRectangle = labelrect;
				label.Box.Margin = labelmargin;
				label.Visible = true;
				label.ReadProtect = true;
				label.TabStop = false;
			}

			editor.Box.ContentRectangle = editorrect;
			editor.Box.Margin = editormargin;
			editor.Visible = true;
			editor.ReadProtect = readprotect;
		}

		public override void OnDataContextChange(bool typechange)
		{
			object context = ActiveDataContext;
			if (context!=null)
			{
				PropertyGroup[] propertyGroups = GetPropertyGroups(context);	
				
				//
				// a "page change" acts on the client skin (showing less or more children, not on this 
				// particular node.. its actually not good OO but its unclear how to approach it any better
				//

				PropertyGroup activeGroup = GetActiveProperties(propertyGroups,propertyGroupName);
					
				ArrayList fields = activeGroup.Properties;
				CanvasNode client = (CanvasNode)Skin.FindChildById("client");

				// If the stored page name matched no group, GetActiveProperties fell back to
				// another group. Adopting that group's name and forcing a rebuild keeps
				// ActivePropertyPage and the shown children in step.
				if (activeGroup.Name != propertyGroupName)
				{
					// active page has been error-checked in GetActiveProperties
					this.propertyGroupName = activeGroup.Name;
					typechange = true;
				}

				if (typechange)
				{
					// Removes the previous children by id pattern, so every generated child must
					// use these ids.
					client.Remove("label_[0-9]+");
					client.Remove("editor_[0-9]+");
					client.Remove("page_selector");
					
					// A single page needs no selector. The selector is bound to this editor's
					// ActivePropertyPage, so choosing a page writes propertyGroupName and
					// page_Changed then rebuilds.
					if (propertyGroups.Length>1)
					{
						StringListEditor selectCategory = new StringListEditor(UIStyle.Light);
						foreach (PropertyGroup group in propertyGroups)
						{
							selectCategory.AddListItem(group.Name);
						}

						selectCategory.Id = "page_selector";
						selectCategory.Binding = "ActivePropertyPage";

						ApplyStyleSheet(null,selectCategory,false,1,null);
						client.Add(selectCategory);
						selectCategory.DataContext = this;
						selectCategory.Changed +=new ChangeHandler(this.page_Changed);
					}

					for (int i=0;i<fields.Count;++i)
					{
						PropertyInfo prop = (PropertyInfo)fields[i];

						TextEdit label = new TextEdit();

						// CanWrite is passed as modifiable, so read-only properties get a
						// StringEditor, and they are also read-protected below.
						Editor editor = Factory.CreateObjectEditor(prop.PropertyType,prop.CanWrite,UIStyle.Light);
						
						label.Id = "label_"+i.ToString();
						editor.Id = "editor_"+i.ToString();

						label.Text = PropertyName(prop);
						editor.Binding = prop.Name;

						ApplyStyleSheet(label,editor,!prop.CanWrite,0,GetDisplayAttribute(prop));

						if (label.Text != string.Empty)
						{
							client.Add(label);
						}
						client.Add(editor);
						editor.Changed +=new ChangeHandler(editor_Changed);
					}
				}

				// Runs on every context change, whether or not the children were rebuilt, and
				// finds each child by the index-based id it was created with.
				for (int i=0;i<fields.Count;++i)
				{
					PropertyInfo prop = (PropertyInfo)fields[i];

					TextEdit label = (TextEdit)client.FindChildById("label_"+i.ToString());
					Editor editor = (Editor)client.FindChildById("editor_"+i.ToString());

					// If the editor at that id does not fit the property's type, the id names an
					// editor built for a different property, so this throws instead of binding it.
					if (!editor.IsSupportedType(prop.PropertyType))
					{
						throw new Exception("id collision");
					}

					editor.ParameterMaskTags.TagString = ParameterMaskTags.TagString; // propagate

					editor.LazyNotification = LazyNotification; // ick

					// Nested object editors get the property's current value as their own data
					// context; other editors get OnDataContextChange with the same typechange
					// flag.
					if (editor is MetaObjectEditor)
					{
						editor.DataContext = DataBinding.GetProperty(context,editor.Binding);
					}
					else
					{
						editor.OnDataContextChange(typechange);
					}
				}

				Title = context.ToString();
			}
		}

		string PropertyName(PropertyInfo prop)
		{
			// The "__"-prefixed name is used only when the property has no DisplayAttribute.
			// Grouped properties always have one, so their label is the DisplayName.
			string name = "__"+prop.Name;
			
			Object[] metalist = prop.GetCustomAttributes(typeof(DisplayAttribute),true);
			if (metalist!=null && metalist.Length>0)
				name = ((DisplayAttribute)metalist[0]).DisplayName;

			return name;
		}

		void MetaObjectEditor_Click(Node hit,bool right)
		{
			if (right)
				return;

			// Left clicks raise Command with the hit node's id, for example "help", and the node
			// itself.
			if (Command != null)
				Command(hit.Id,hit);
		}

		void editor_Changed(Node editor,bool peerModifier)
		{
			// A change not already flagged as a peer modifier is checked against the changed
			// editor's bound property on this editor's DataContext before being passed on.
			if (peerModifier==false && editor.Binding!=null && editor.Binding != string.Empty)
				peerModifier = DataBinding.IsPeerModifier(this.DataContext,editor.Binding);
			this.NotifyChange(peerModifier);
		}

		void page_Changed(Node editor,bool peerModifier)
		{
			// Runs after the selector has written the new page name. It forces a full rebuild,
			// redoes the layout, then restores focus through the host, which must be a WidgetHost.
			OnDataContextChange(true);
			this.UpdateLayout();
			((WidgetHost)Host).RestoreFocus();
		}

		void MetaObjectEditor_BeginDrag(Node hit)
		{
			// Only drags that start on the grabber node resize. Any other drag leaves resizing
			// false, so Drag ignores it.
			resizing = hit == Skin.FindChildById("grabber");
			if (resizing)
			{
				sizeSaved = this.Dimensions;
			}
		}

		void MetaObjectEditor_EndDrag(bool cancel)
		{
			if (resizing)
			{
				resizing = false;
			}
		}

		void MetaObjectEditor_Drag(System.Drawing.Point ptDelta,MouseState ms)
		{			
			if (resizing)
			{
				// The new size is the start size plus the total drag offset, clamped to at least
				// 100 by 60. For example, a 300 by 200 start dragged by (-250, 10) lays out at 100
				// by 210.
				float wd = sizeSaved.Width+ptDelta.X;
				float ht = sizeSaved.Height+ptDelta.Y;
				GenerateLayout(Macro.max(wd,100),Macro.max(ht,60),true);
			}
		}

		void MetaObjectEditor_MouseEnter(Node hit)
		{
			switch (hit.Id)
			{
				case "grabber":
					ToggleActivationTags("grabber",true);
					break;
				case "help":
					ToggleActivationTags("helphover",true);
					break;
				case "logo":
					ToggleActivationTags("logohover",true);
					break;
				case "activate":
					ToggleActivationTags("activatehover",true);
					break;
			}
		}

		void MetaObjectEditor_MouseLeaveEx(Node newHit)
		{
			// Any leave clears all four hover tags at once, passed as one dot-separated string.
			ToggleActivationTags("grabber.helphover.logohover.activatehover",false);
		}
	}
}
