using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CorePrimitives;
using TelveTix.CoreUI;

namespace TelveTix.WidgetLibrary
{
	// Base class representing an interactive user-interface control for a TelveTix node element.
	// Extends the Widget to display a node and its editor.
	public class NodeView: Widget
	{
		private Node			nodeElm	= null;				// shared node element reference
		private Editor			editor = null;			// embedded element editor
		
		public NodeView(): base()
		{
			// prepare loading the graphical representation of this widget
			base.LoadSkin(this, "node.xml", "nodeviewskin");
			
			// register node view event targets
			base.Subhittest			+=new SubHittestHandler(NodeView_Subhittest);
			base.MouseDown			+=new MouseDownHandler(NodeView_MouseDown);
			base.MouseUp			+=new MouseUpHandler(NodeView_MouseUp);
			base.Click				+=new ClickHandler(NodeView_Click);
			base.MouseEnter			+=new MouseEnterHandler(NodeView_MouseEnter);
			base.MouseLeave			+=new MouseLeaveHandler(NodeView_MouseLeave);
			base.KeyDown			+=new KeyHandler(NodeView_KeyDown);

			// allow this node view to receive focus
			base.TabStop			= true;
		}

		// Returns or sets the node element presented in this control
		public Node NodeElement
		{
			get { return nodeElm; }
			set { SetNodeElement(value, base.Parent); }
		}

		// Sets the specified node as the new node element and build the view for it using the specified parent node.
		private void SetNodeElement(Node node, Node parent)
		{
			// drop the editor (if there is one) made for another node; a click creates one for this node
			if ((null!=editor) && (node!=this.nodeElm))
			{
				base.Remove(editor.Id);
				editor				= null;
			}

			// Set before Text and BuildNodeView, because both read nodeElm.
			this.nodeElm = node;

			// set the text representation of this node view
			this.Text				= this.GetBestNodeName();

			// build the node view for this node
			this.BuildNodeView(parent);
		}

		// Returns or sets the text message for this node view
		public string Text
		{
			get
			{
				TextNode text		= (TextNode)this.Skin.FindChildById("text");
				if (null!=text)
					return text.Text;

				return string.Empty;
			}
			set
			{
				TextNode text		= (TextNode)this.Skin.FindChildById("text");
				if (null!=text)
					text.Text		= value;
			}
		}

		/// <summary>
		/// Only NodeView children are affected; other children keep their visibility.
		/// </summary>
		public void ShowHideChildren(bool show, bool recursive)
		{
			int found				= 0;

			// find child nodes matching this patter
			foreach (Node child in this.Children)
				if (child is NodeView)
				{
					NodeView nodeView	= (NodeView)child;
					nodeView.Visible		= show;

					++found;

					// include child nodes if specified
					if (recursive)
						nodeView.ShowHideChildren(show, recursive);
				}
		}


		// Provides custom drawing for this node view to highlight the focus.
		protected override void DrawFocus(TelveTix.CoreGraphics.GraphicsState gs)
		{
			// The ring sits 3 pixels outside the view. Its radius is half the height, which rounds
			// the ends fully.
			RectangleF rectFocus		= this.RectangleF;
			rectFocus.Inflate(3f, 3f);

			RectangleNode focusNode	= new RectangleNode();
			focusNode.Visible			= true;

			focusNode.RectangleF		= rectFocus;

			focusNode.XRadius			= rectFocus.Height / 2f;
			focusNode.YRadius			= rectFocus.Height / 2f;
			focusNode.Style			= new ShapeNodeStyle(Color.FromArgb(32, 89, 104, 130), Color.FromArgb(168, 89, 104, 130), 0.5f);

			// Built and drawn on each call and never added to the node tree.
			focusNode.OnDraw(gs, false, 0, 0f);
		}


		// Delivers a readable name for this node.
		private string GetBestNodeName()
		{
			// DisplayName has priority. When it is null or empty, PrimaryObject.ToString() is
			// used.
			string text			= string.Empty;

			// normalized text has priority over object identifier
			if (null!=this.nodeElm)
			{
				text				= nodeElm.DisplayName;
				if ((null==text) ||(string.Empty==text))
					text			= nodeElm.PrimaryObject.ToString();
			}

			return text;
		}

	
		// builds a representation of the specified node and the specified parent node
		private void BuildNodeView(Node parent)
		{
			// the views of the previous node's children were added beside this view, to its parent
			if (null!=base.Parent)
				base.Parent.Remove("nodeView_[0-9]+");

			if (null!=this.nodeElm)
			{
				// make sure references are shown
				base.Visible					= true;

				// build new navigational nodes for every child of this node
				foreach (Node child in this.nodeElm.Children)
				{
					// they go into the parent; a view without one yet shows them when its node is set again
					if (null==parent)
						break;

					// Child views are added to the parent, beside this view, not inside it. Before
					// removing children, the rebuild removes every "nodeView_N" in the parent,
					// including views other siblings added.
					NodeView nodeView			= new NodeView();
					nodeView.Box.ContentRectangle	= this.Box.ContentRectangle;
					nodeView.Box.Margin				= this.Box.Margin;
					// Runs before the Add below, so this view's own children land in the parent
					// first and get the lower ids.
					nodeView.SetNodeElement(child, parent);
					// The id uses the parent's child count before the Add. Example: a parent
					// holding 3 children names this view "nodeView_3".
					nodeView.Id						= "nodeView_" + parent.Children.Count;
					
					// add subordinated (nested) node view
					parent.Add(nodeView);
				}
			}
			else
			{
				base.Visible		= false;

				if (null!=editor)
					editor.Visible	= false;
			}
		}


		// Handles the mouse-down event
		private void NodeView_MouseDown(MouseState ms)
		{
			// provide visual feedback (apply other rules that match)
			if (ms.LeftButton)
				ToggleActivationTags("pressed", true);
		}


		// Handles the mouse-button-released event
		private void NodeView_MouseUp()
		{
			// deactivate the pressed-state
			ToggleActivationTags("pressed", false);
		}


		/// <summary>
		/// Calls to this method are removed from builds without DEBUG.
		/// </summary>
		[Conditional("DEBUG")]
		private void forceReload()
		{
			if (null!=this.editor)
			{
				// remove editor
				base.Remove(editor.Id);
				editor		= null;
			}
		}


		// Handles the single-click event
		private void NodeView_Click(Node hit, bool right)
		{
			
			// ignore right clicks
			if (right)
				return;

			// check whether the editor is being shown
			if ((null!=editor) && editor.Visible)
			{
				// collapse the editor view
				editor.Visible			= false;

				// clear active state
				ToggleActivationTags("active", false);
			}
			else
			{
				// make sure this widget is representing something
				if (null!=nodeElm)
				{
					// create a editor
					if (null==editor)
					{
						// use the primary object to create a corresponding editor
						object selectedObject			= this.nodeElm.PrimaryObject;
					
						// create a suitable editor
						this.editor						= Factory.CreateObjectEditor(selectedObject.GetType(), true, Editor.UIStyle.Default);
						// Only one editor per view exists. SetNodeElement and forceReload remove
						// it by this id.
						editor.Id							= "editor";
						editor.Binding						= string.Empty;
						editor.DataContext					= selectedObject;					// directly link this editor to the object
						editor.Closed						+=new CloseHandler(editor_Closed);
						editor.Changed						+=new Editor.ChangeHandler(editor_Changed);

						// add the editor for this node to the view
						this.Add(editor);
						editor.Visible					= true;
						editor.ToggleActivationTags("frame", true);

						// autosize the editor
						editor.Autosize(440.0);

						// position the editor beside node being edited
						editor.Pin((int)this.Dimensions.Width + 8, 0);
					}
					else
					{
						// make sure the editor is visible
						this.editor.Visible				= true;

						// ensure the editor is fully visible
						if (editor.Opacity!=1.0)
							editor.Opacity				= 1.0;
					}

					// set the active tag
					ToggleActivationTags("active", true);
				}
			}
		}

		
		// Handles mouse-over event (enter)
		private void NodeView_MouseEnter(Node hit)
		{
			ToggleActivationTags("hover", true);
		}
		
		
		// Handles mouse-over event (leave)
		private void NodeView_MouseLeave()
		{
			ToggleActivationTags("hover", false);
		}


		// Handles a close event reported by this editor
		private void editor_Closed()
		{
			// clear the activation state
			ToggleActivationTags("active", false);
		}


		// Handles the subnode hittest
		private Node NodeView_Subhittest(Node subnode)
		{
			// pass the hit subnode through
			return subnode;
		}


		// Handles an editor change event
		private void editor_Changed(TelveTix.CoreGraphics.Node editor, bool peerModifierChanged)
		{
			// Any exception raised while refreshing is discarded here and does not leave the
			// handler.
			try
			{
				// notify node view control about change
				this.NodeElement.Invalidate();

				// check for a peer modifier
				if (peerModifierChanged && (null!=this.editor))
				{
					// refresh the editor in response to any aggregate changes
					this.editor.OnDataContextChange(true);

					// update node layout
					this.editor.UpdateLayout();
				
					// restore the focus
					WidgetHost host			= (WidgetHost)this.editor.Host;
					host.RestoreFocus();
				}
			}
			catch (Exception)
			{
			}
		}


		// Handles keyboard event
		private void NodeView_KeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Return:
				case Keys.Space:
					// perform a single click event
					NodeView_Click(null, false);
					break;
			}
		}
	}
}
