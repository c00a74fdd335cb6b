using System;
using System.IO;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;

namespace TelveTix.CoreGraphics
{
	/// <summary>
	/// Base node of the graphics tree.
	/// </summary>
	[XmlRootAttribute("node"), 
	XmlInclude(typeof(CanvasNode)),
	XmlInclude(typeof(ShapeNode)), 
	XmlInclude(typeof(LineNode)),
	XmlInclude(typeof(RectangleNode)),
	XmlInclude(typeof(EllipseNode)),
	XmlInclude(typeof(PathNode)),
	XmlInclude(typeof(LinearGradientNode)),
	XmlInclude(typeof(RadialGradientNode)),
	XmlInclude(typeof(FilterNode)),
	XmlInclude(typeof(ImageNode)),
	XmlInclude(typeof(StrokeNode)),
	XmlInclude(typeof(TextNode))]

	public class Node
	{
		/// <summary>
		/// Identifies a coordinate space
		/// </summary>
		public enum CoordinateSpace {Current, NormalizedBoundingBox};
		/// <summary>
		/// Return value for ResizeNode method
		/// </summary>
		public enum ResizeResult {
			/// <summary>
			/// Continues recursive resizing
			/// </summary>
			Continue,
			/// <summary>
			/// Terminates recursive resizing
			/// </summary>
			Terminate};

		// serialization is guarded by a lock
		private static object serializationLock = new object();
		/// <summary>
		/// Built once and lazily under serializationLock for Serialize. Deserialize takes its
		/// serializer from SerializerCache instead.
		/// </summary>
		private static XmlSerializer serializer = null;

		#region --------------- Conversion mask values
		public const uint ConversionMask_Standard    = 1u;
		public const uint ConversionMask_Layout      = 2u;
		public const uint ConversionMask_Invert      = 4u;
		public const uint ConversionMask_Vector      = 8u;
		/// <summary>
		/// Leaves out the starting node's own matrices. The flag is cleared as soon as the walk
		/// moves to the parent.
		/// </summary>
		public const uint ConversionMask_SkipCurrentNode = 0x10u;

		/// <summary>
		/// HostToNode is NodeToHost plus Invert, so it maps host coordinates into the node's space.
		/// </summary>
		public const uint ConversionMask_HostToNode  = Node.ConversionMask_Invert | Node.ConversionMask_Layout | Node.ConversionMask_Standard;
		public const uint ConversionMask_NodeToHost  = Node.ConversionMask_Layout | Node.ConversionMask_Standard;

		#endregion

		#region --------------- Node class data: INSTANCE

		private Node            parent = null;			// parent Node
		private ArrayList       children = new ArrayList();
		private object          host = null;			// node host
		
		/// <summary>
		/// New nodes start hidden, so they are neither drawn nor hit-tested until Visible is set.
		/// </summary>
		private bool            visible = false;		// control the rendering: yes/no
		private bool            hittarget = false;		// node can be HitTested
		private int             zorder = 0;             // constant integer used for render ordering
		private bool            dirty = false;			// visual update is required

		private bool            tabstop = false;		// tabbing over nodes?
		private string          displayName = "";		// friendly name for nodes
		private string          id = "";				// this should be a unique identifier
		private object          datacontext = null;     // opaque, fully managed object

		// this is the most basic node consumer: tells anybody in the geneology chain that a 
		// problem noise has occurred and they ought to do a 'refresh' of their equipment
		public delegate void InvalidationHandler(Node node);
		private InvalidationHandler InvalidationEvent;
		public event InvalidationHandler Invalidated
		{
			add {InvalidationEvent = (InvalidationHandler)Delegate.Combine(InvalidationEvent, value);}
			remove {InvalidationEvent = (InvalidationHandler)Delegate.Remove(InvalidationEvent, value);}
		}
		[XmlIgnore]
		public bool NotificationEnabled {
			get {return notificationEnabled;}
			set {notificationEnabled = value;}
		}
		private bool notificationEnabled = true;

		#endregion
		#region --------------- Node class code: INSTANCE

		public Node()
		{
		}

		/// <summary>
		/// Ensures that each coexisting node has a unique id.
		/// </summary>
		/// <param name="node">Node about to be inserted</param>
		[Conditional("DEBUG")]
		private void ValidateNodeInsertion(Node node)
		{
			foreach (Node child in children)
			{
				// Only runs in DEBUG builds. Empty ids never count as duplicates.
				if (child.Id != null && node.Id != null && child.Id != "" && child.Id == node.Id)
				{
					throw (new Exception("duplicate id under a common parent" + node.Id));
				}
			}
		}

		/// <summary>
		/// Z sorts child nodes in the node collection by Z order
		/// </summary>
		private void ZSort()
		{
			// A bubble sort by zorder that swaps only on a strict greater-than. Nodes with equal
			// zorder keep their insertion order, so Add and Prepend decide among them.
			int n = children.Count;
			for (int pass = (n - 1); pass > 0; pass--)
			{
				int swapCount = 0;
				for (int ix = 0; ix < pass; ix++)
				{
					Node node = (Node)children[ix];
					Node nodeNext = (Node)children[ix + 1];

					// unrolled comparison
					if (node.zorder > nodeNext.zorder)
					{
						Node nodeTemp = node;
						children[ix] = children[ix + 1];
						children[ix + 1] = nodeTemp;
						swapCount ++;
					}
				}

				// No swaps means the list is sorted. After a single insert into a sorted list this
				// usually ends early.
				if (swapCount == 0)
				{
					break;
				}
			}
		}

		private void AddAt(int index, Node node)
		{
			// Host and parent are set before Invalidate, so the invalidation travels up through
			// the new parent.
			node.Host = host;
			node.parent = this;
			if (index >= 0)
			{
				children.Insert(index, node);
			}
			else
			{
				children.Add(node);
			}
			node.Invalidate();
			// The index passed in is only where the node first goes. The sort may move it to match
			// its zorder.
			this.ZSort();
		}

		private void RemoveAt(int index)
		{
			// Nothing is invalidated here. The callers that need it do that themselves.
			Node node = (Node)children[index];
			children.RemoveAt(index);
			node.Host = null;
			node.parent = null;
		}

		/// <summary>
		/// Adds node at the end of the node chain
		/// </summary>
		public void Add(Node node)
		{
			this.AddAt(-1, node);
		}

		/// <summary>
		/// Adds node at the beginning of the node chain
		/// </summary>
		public void Prepend(Node node)
		{
			this.AddAt(0, node);
		}

		/// <summary>
		/// Swaps out a direct descendent child node and substitutes newChild
		/// </summary>
		public void SwapChild(Node child, Node newChild)
		{
			int ix = children.IndexOf(child);
			if (ix >= 0)
			{
				RemoveAt(ix);
				// The new child goes to the old index, but ZSort may still move it.
				AddAt(ix, newChild);
			}
			else
			{
				throw (new ArgumentException("Not a child of this node"));
			}
		}

		/// <summary>
		/// Clears the node of all contents
		/// </summary>
		public void Clear()
		{
			foreach (Node node in children)
			{
				node.Host = null;
				node.parent = null;
			}
			children.Clear();
			this.Invalidate();
		}

		/// <summary>
		/// Makes things 'dirty'
		/// </summary>
		public void Invalidate()
		{
			dirty = true;
			HandleInvalidation(this);
		}

		/// <summary>
		/// Propagates the invalidation along the node
		/// </summary>
		public void HandleInvalidation(Node node)
		{
			// Bubbles up only until some node has an Invalidated handler. That handler consumes
			// the event, and ancestors above it hear nothing. Disabling notification stops the
			// event at this node.
			if (notificationEnabled)
			{
				if (InvalidationEvent != null)
				{
					InvalidationEvent(node);
				}
				else if (parent != null)
				{
					parent.HandleInvalidation(node);
				}
			}
		}

		#endregion

		// PROPERTY EXPOSURE

		#region --------------- child and child-like handling methods

		/// <summary>
		/// Locate the first object whose id path matches the string. 
		/// Example 'filenode/ImageCollection/portrait' will match a node
		/// </summary>
		public Node Find (string xpath)
		{
			// The argument is a case-insensitive regex tested against "/"-joined id paths below
			// this node. For example, "portrait" matches "filenode/ImageCollection/portrait". This
			// node itself is never returned.
			Regex regex = new Regex(xpath, RegexOptions.IgnoreCase);

			Node parent = null;
			return Find("", regex, ref parent);
		}

		/// <summary>
		/// Performs a 'deep search' for a descendant node by Id, checking direct children first
		/// </summary>
		public Node FindChildById (string id)
		{
			Node found = null;

			// Checks all direct children before searching deeper, then searches each child's
			// subtree in order. The first match found wins.
			foreach (Node node in children)
			{
				if (node.id == id)
				{
					found = node;
					break;
				}
			}

			// require a 'deep' searcht 
			if (found == null)
			{
				foreach (Node node in children)
				{
					found = node.FindChildById(id);
					if (found != null)
					{
						break;
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Removes every id node that matches the given regular expression. 
		/// The root node itself is never matched.
		/// </summary>
		public void Remove (string xpath)
		{
			// Searches again from this node after every removal, because each removal changes the
			// tree. Invalidate runs once per removed node.
			Regex regex = new Regex(xpath, RegexOptions.IgnoreCase);

			Node parent = null;
			Node node = Find("", regex, ref parent);
			while (node != null)
			{
				parent.RemoveAt(parent.children.IndexOf(node));
				parent = null;
				node = Find("", regex, ref parent);
				if (node == this)
				{
					throw (new Exception("Parsing error ???"));
				}
				Invalidate();
			}
		}

		/// <summary>
		/// Controls visibility of the node in a drawing context
		/// </summary>
		[XmlAttribute("visible")]
		public bool Visible
		{
			get 
			{
				return visible;
			}
			
			set
			{
				visible = value;
				Invalidate();
			}
		}

		/// <summary>
		/// The id is  probabilistically unique identifier for the host object, i.e. no implicit checking.
		/// A dot ('.') character is not legal to appear in any id name.
		/// </summary>
		[XmlAttribute("id")]
		public string Id
		{
			get 
			{
				return id;
			}
			
			set
			{
				if (value.IndexOf(".") >= 0)
				{
					throw new ArgumentException("id strings cannot contain '.'s");
				}
				id = value;
			}
		}

		[XmlAttribute("binding")]
		public string Binding
		{
			get 
			{
				return binding;
			}
			
			set
			{
				binding = value;
			}
		}

		/// <summary>
		/// Hit testing can only return a 'hittarget' node, given a hittest operation
		/// </summary>
		[XmlAttribute("hittarget")]
		public bool HitTarget
		{
			get 
			{
				return hittarget;
			}
			
			set
			{
				hittarget = value;
			}
		}

		/// <summary>
		/// Whether the node is a tab stop
		/// </summary>
		[XmlIgnore]
		public bool TabStop
		{
			get
			{
				return tabstop;
			}
			set
			{
				tabstop = value;
			}
		}

		/// <summary>
		/// Render ordering ("Z") -- repeated insertions could be slow due to sorting
		/// </summary>
		[XmlAttribute("zorder")]
		public int ZOrder
		{
			get
			{
				return zorder;
			}
			set
			{
				// Setting zorder does not re-sort the siblings. The order is applied on the
				// parent's next insertion or after deserialization.
				zorder = value;
			}
		}

		/// <summary>
		/// Friendly user interface name for properties browsing
		/// </summary>
		[XmlAttribute("displayName")]
		public string DisplayName
		{
			get 
			{
				return displayName;
			}
			set
			{
				displayName = value;
			}
		}

		/// <summary>
		/// Tags that this node activates 
		/// </summary>
		[XmlElement("activationTags")]
		public string ActivationTags
		{
			get 
			{
				return activationTags.TagString;
			}
			
			set
			{
				activationTags.TagString = value;
			}
		}

		/// <summary>
		/// Node matrix transformation
		/// </summary>
		[XmlElement("transform")]
		public Matrix2D Transform
		{
			get 
			{
				return mtx;
			}
			
			set
			{
				mtx = value;
			}
		}

		/// <summary>
		/// Note: XmlElement attribute is required for the serialization to work properly
		/// </summary>
		[XmlElement("node", typeof(Node))]
		public ArrayList Children
		{
			get 
			{
				return children;
			}
			set
			{
				children = value;
			}
		}

		/// <summary>
		/// Notifies that the host of the node has changed
		/// </summary>
		public delegate void HostChangedHandler();
		private HostChangedHandler HostChangedEvent;
		public event HostChangedHandler HostChanged
		{
			add {HostChangedEvent = (HostChangedHandler)Delegate.Combine(HostChangedEvent, value);}
			remove {HostChangedEvent = (HostChangedHandler)Delegate.Remove(HostChangedEvent, value);}
		}

		/// <summary>
		/// The owning canvas for additional hittesting and invalidation tuning.
		/// </summary>
		[XmlIgnore]
		public object Host
		{
			get 
			{
				return this.host;
			}
			
			set
			{
				// Pushes the host down the whole subtree, and each node raises its own
				// HostChanged.
				host = value;
				foreach (Node node in children)
				{
					node.Host = value;
				}

				if (HostChangedEvent != null)
				{
					HostChangedEvent();
				}
			}
		}

		/// <summary>
		/// Higher level connectivity hook -- the 'high road' data
		/// </summary>
		[XmlIgnore]
		public object DataContext
		{
			get 
			{
				return this.datacontext;
			}
			
			set
			{
				// did type change ?
				bool dataContextTypeChanged = true;
				// Counts as a type change whenever the old or the new value is null.
				if (datacontext != null && value != null && datacontext.GetType() == value.GetType())
				{
					dataContextTypeChanged = false;
				}

				datacontext = value;

				OnDataContextChange(dataContextTypeChanged);
			}
		}

		[XmlIgnore]
		public object ActiveDataContext
		{
			get 
			{
				// Falls back to the nearest ancestor that has a data context.
				if (this.datacontext != null)
				{
					return this.datacontext;
				}
				
				if (this.parent != null)
				{
					return this.parent.ActiveDataContext;
				}
				
				return null;
			}
		}

		[XmlIgnore]
		public bool IsRoot
		{
			get 
			{
				return this.parent == null;
			}
		}

		/// <summary>
		/// The owning parent
		/// </summary>
		[XmlIgnore]
		public Node Parent
		{
			get 
			{
				return this.parent;
			}
		}

		/// <summary>
		/// Gets the root node of the heirarchy -- useful for retrieval through heirarchy chain
		/// </summary>
		[XmlIgnore]
		public Node Root
		{
			get 
			{
				if (this.parent != null)
				{
					return this.parent.Root;
				}
				
				return this;
			}
		}

		/// <summary>
		/// This is set by layoutengine -- not suggested for 'normal' use and may have unintended affects
		/// </summary>
		[XmlElement("layouttransform")]
		public Matrix2D LayoutTransform
		{
			get 
			{
				return mtxLayout;
			}
			
			set
			{
				mtxLayout = value;
			}
		}

		//
		// boundary matrix computations
		//

		private static void concatenateNodeMatrices(Node node, Matrix2D mtx, uint mask)
		{
			// Appends this node's transform and then its layout transform. The walk then appends
			// each parent in turn, so the result maps node space outward to root space.
			if ((mask & Node.ConversionMask_SkipCurrentNode) == 0)
			{
				if (((mask & Node.ConversionMask_Standard) != 0))
				{
					mtx.Append(node.mtx);
				}
				
				if ((mask & Node.ConversionMask_Layout) != 0)
				{
					mtx.Append(node.mtxLayout);
				}
			}
		}

		public void ConcatenateNodeMatrices(Matrix2D mtx, uint mask, Node nodeTarget)
		{
			concatenateNodeMatrices(this, mtx, mask);

			// Reaching the root without meeting nodeTarget throws. The target's own matrices are
			// included, and the walk stops there.
			if (parent == null && nodeTarget != null)
			{
				throw (new ArgumentException("target not found", "nodeTarget"));
			}
			// exhaustive test of target ancestry?
			if (nodeTarget != null && parent == nodeTarget)
			{
				// terminal, final ascention
				concatenateNodeMatrices(parent, mtx, (mask & ~ Node.ConversionMask_SkipCurrentNode));
			}
			else if (parent != null)
			{
				// propagate to outer world space
				parent.ConcatenateNodeMatrices(mtx, (mask & ~ Node.ConversionMask_SkipCurrentNode), nodeTarget);
			}
		}

		public Node GetParentOfType(Type type)
		{
			if (this.parent == null)
			{
				return null;
			}
			
			if (type.IsInstanceOfType(this.parent))
			{
				return this.parent;
			}
			
			return this.parent.GetParentOfType(type);
		}

		public bool IsDescendantOf(Node parentTest)
		{
			if (parent == parentTest)
			{
				return true;
			}
			
			if (parent != null)
			{
				return parent.IsDescendantOf(parentTest);
			}
			
			return false;
		}

		public PointF Convert(PointF ptf, uint mask)
		{
			Matrix2D mtx = new Matrix2D();		// id matrix
			ConcatenateNodeMatrices(mtx, mask, null);
			// The chain is built node-to-host, so inverting it gives host-to-node.
			if ((mask & Node.ConversionMask_Invert) != 0)
			{
				mtx.Invert();
			}

			PointF[] ptfa = {ptf};
			if ((mask & ConversionMask_Vector) != 0)
			{
				mtx.TransformVectors(ptfa);			// treat as vector
			}
			else
			{
				mtx.TransformPoints(ptfa);			// treat as point
			}
			return ptfa[0];
		}

		public PointF Convert(Point pt, uint mask)
		{
			return Convert(new PointF(pt.X, pt.Y), mask);
		}

		public RectangleF Convert(RectangleF rect, uint mask)
		{// does not handle any rotational (e.g. non-euclidean) xforms
			PointF ptfBase = rect.Location;
			PointF ptfDiagonal = new PointF(rect.Size.Width, rect.Size.Height);

			// The location is moved as a point and the size as a vector, so translation shifts
			// only the location.
			ptfBase = Convert(ptfBase, mask & ~Node.ConversionMask_Vector);
			ptfDiagonal = Convert(ptfDiagonal, mask | Node.ConversionMask_Vector);

			return new RectangleF(ptfBase.X, ptfBase.Y, ptfDiagonal.X, ptfDiagonal.Y);
		}					

		//
		// bounding box stuff
		//

		/// <summary>
		/// Get the bounding box of all children = aggregate(children.BoundingBox)
		/// </summary>
		/// <param name="dirtyNodesOnly">If given, will only compute the bounding box from dirty nodes. Dirty nodes are nodes that have been recently invalidated without being recalculated. If you know your node hasn't changed, it's a powerful option to speed things up.</param>
		/// <remarks>Since transform may prepopulate nonzero width/height in empty box, we check IsEmpty of the Rectangle value</remarks>
		public RectangleF CalculateBoundingBox(GraphicsState gs, bool dirtyNodesOnly, bool applyModifiers)
		{
			RectangleF rect = new RectangleF(0, 0, 0, 0);

			if (this.Visible)
			{
				// The matrix is pushed before and popped after, so this node's transforms only
				// reach its own subtree.
				gs.PushMatrix();

				if (!mtx.IsIdentity)
				{
					gs.Matrix.Multiply(mtx);
				}
				if (!mtxLayout.IsIdentity)
				{
					gs.Matrix.Multiply(mtxLayout);
				}

				// filters complicate matters, so we compute them first
				bool enabled = true;
				if (this is IFilter)
				{
					IFilter filter = (IFilter)this;
					enabled = filter.Enabled;
				} 

				
				// don't bother for filters that are not 'on'
				if (enabled)
				{
					// this is where if(dirty) reduces computational cost 
					if (!dirtyNodesOnly || (dirtyNodesOnly && this.dirty))
					{
						// transform node specific boundaries 
						rect = TransformBoundingBox(this.BoundingBox, gs.Matrix);
					}
				}

				// recursively collect rectangles from children
				ArrayList list = Children;
				// Children are merged even when this node is skipped as not dirty. A hidden node,
				// though, gives an empty box and hides its whole subtree.
				foreach (Node node in list)
				{
					if (node.Visible)
					{
						RectangleF rchildbox = node.CalculateBoundingBox(gs, dirtyNodesOnly, applyModifiers);
						rect = MergeBoundingBox(rchildbox, rect);
					}
				}

				// bounding box may not have been generated (filters!) so check it
				if (!rect.IsEmpty)
				{
					if (applyModifiers)
					{
						rect = this.ModifyBoundingBox(rect, gs.PixelAspect);
					}
				}
				
				gs.PopMatrix();
			}
			return rect;
		}

		//
		// traversal and searching
		//

		public delegate bool NodeHandler(Node node, params object[] args);
		/// <summary>
		/// With depthFirst the handler runs after the children and its result is ignored. Without
		/// it the handler runs first, and returning false skips this node's children. When
		/// visibleOnly is set, a hidden node is skipped together with its subtree.
		/// </summary>
		public void Traverse(NodeHandler handler, bool depthFirst, bool visibleOnly, params object[] args)
		{
			// preorder traversal
			if ((visibleOnly && Visible) || !visibleOnly)
			{
				bool accept;
				if (!depthFirst)
				{
					accept = handler(this, args);
					if (!accept) return;
				}

				ArrayList children = Children;
				foreach (Node child in children)
				{
					if ((visibleOnly && child.Visible) || !visibleOnly)
					{
						child.Traverse(handler, depthFirst, visibleOnly, args);
					}
				}

				if (depthFirst)
				{
					handler(this, args);
				}
			}
		}

		#region ====  Find (for TAB indexing, etc.)

		private bool passesCriteria(Type type, bool visible, bool tabstop)
		{
			// Visible and TabStop must match exactly, and the type must be assignable from this
			// node's type.
			if (type.IsAssignableFrom(this.GetType()) && (this.Visible == visible) && (this.TabStop == tabstop))
			{
				return true;
			}
			
			return false;
		}

		private int findIndexByCriteria(Type type, bool visible, bool tabstop, object obj, ref int occurrences)
		{
			if (passesCriteria(type, visible, tabstop))
			{
				// Matches are counted in pre-order. The index is zero-based and -1 means obj is
				// not a match.
				occurrences++;
				if (obj == this)
				{
					return occurrences - 1;
				}
			}
			else if (visible && !this.Visible)
			{
				// While looking for visible nodes, a hidden node cuts off its whole subtree.
				return -1;
			}
			
			ArrayList children = this.Children;
			foreach (Node node in children)
			{
				int ix = node.findIndexByCriteria(type, visible, tabstop, obj, ref occurrences);
				if (ix >= 0)
				{
					return ix;
				}
			}
			return -1;
		}

		private object findByCriteria(Type type, bool visible, bool tabstop, ref int matches, int target)
		{
			object objectMatch = null;
			if (passesCriteria(type, visible, tabstop))
			{
				matches++;
				if (matches == target)
				{
					objectMatch = this;
				}
			}
			else if (visible && !this.Visible)
			{
				return null;
			}

			if (objectMatch == null)
			{
				ArrayList children = this.Children;
				foreach (Node node in children)
				{
					objectMatch = node.findByCriteria(type, visible, tabstop, ref matches, target);
					if (objectMatch != null)
					{
						break;
					}
				}
			}
			return objectMatch;
		}

		public int FindIndexByCriteria(Type type, bool visible, bool tabstop, object obj)
		{
			int occurrences = 0;
			return findIndexByCriteria(type, visible, tabstop, obj, ref occurrences);
		}

		public int FindCountByCriteria(Type type, bool visible, bool tabstop)
		{
			int matches = 0;
			// Counts in the same order as the find methods, so every ix below this count finds a
			// node.
			if (passesCriteria(type, visible, tabstop))
			{
				matches++;
			}
			else if (visible && !this.Visible)
			{
				return 0;
			}

			ArrayList children = this.Children;
			foreach (Node node in children)
			{
				matches += node.FindCountByCriteria(type, visible, tabstop);
			}
			return matches;
		}

		public object FindByCriteria(Type type, bool visible, bool tabstop, int ix)
		{
			int matches = 0;
			// The zero-based ix becomes a one-based target, so
			// FindByCriteria(FindIndexByCriteria(obj)) returns obj.
			return findByCriteria(type, visible, tabstop, ref matches, ix + 1);
		}
		#endregion

		//
		// IO operations
		//

		#region ---------- Deserialization, etc

		public void Serialize(Stream stream)
		{// INSTANCE operation

			lock(serializationLock)
			{
				if (serializer == null)
				{
					XmlAttributeOverrides overrides = new XmlAttributeOverrides();
					XmlAttributes attribs = new XmlAttributes();

					attribs.XmlIgnore = true;

					// Sets the XmlAttributes.XmlIgnore property to suppress serialization of the Size field.  
					overrides.Add(typeof(RectangleF), "Size", attribs);

					// Sets the XmlAttributes.XmlIgnore property to suppress serialization of the Location field.  
					overrides.Add(typeof(RectangleF), "Location", attribs);

					serializer = new XmlSerializer (typeof (Node), overrides);
				}
				serializer.Serialize(stream, this);
			}
		}


		public void Serialize(string path)
		{// INSTANCE operation
			FileStream stream = null;
			try
			{
				// FileMode.Create overwrites an existing file.
				stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
				this.Serialize(stream);
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
				}
			}
		}

		public Node Clone()
		{
			Node node = null;
			try
			{
				// A deep copy made by an XML round trip. Only serialized state is copied, so the
				// clone has no handlers, host or data context, and it is a root. TabStop and
				// NotificationEnabled take their defaults.
				MemoryStream stream = new MemoryStream();
				this.Serialize(stream);
				stream.Seek(0, SeekOrigin.Begin);
				node = Node.Deserialize(stream, null, true, null);
			}
			catch (Exception e)
			{
				throw e;
			}

			return node;
		}

		public static Node CreateReferenceGraph()
		{
			Node nodeWorking = new Node();
			nodeWorking.DisplayName = nodeWorking.GetType().FullName;

			object [] attribs = nodeWorking.GetType().GetCustomAttributes(false);
			foreach (object obj in attribs)
			{
				if (obj is XmlIncludeAttribute)
				{
					XmlIncludeAttribute inc = (XmlIncludeAttribute)obj;
					// Every type in XmlInclude needs a public parameterless constructor, or ci is
					// null and the call throws.
					ConstructorInfo ci = inc.Type.GetConstructor(new Type[]{});

					Node objectCreated = (Node)ci.Invoke(new object[]{});
					objectCreated.DisplayName = objectCreated.GetType().FullName;

					if (objectCreated is FilterNode)
					{
						FilterNode sfilter = (FilterNode)objectCreated;
						sfilter.StandardFilter = new TelveTix.CoreGraphics.FilterLibrary.Glow();
					}

					nodeWorking.Add(objectCreated);
				}
			}
			return nodeWorking;
		}

		public static Node Deserialize(Stream stream, object resourceSpace, bool closeStream, object host)
		{
			Node node = null;
			SerializerCache.SerializerElement serializerElement = null;

			try
			{
				serializerElement = SerializerCache.Instance.GetSerializer(typeof (Node));
				XmlReaderSettings settings = new XmlReaderSettings();
				// The document's DTD is ignored and, with no resolver, nothing outside the stream
				// is loaded.
				settings.DtdProcessing = DtdProcessing.Ignore;
				settings.XmlResolver = null;
				using (XmlReader reader = XmlReader.Create(stream, settings))
				{
					node = (Node)serializerElement.Serializer.Deserialize(reader);
				}
				// The serializer fills Children directly, bypassing AddAt. Parent links, the host
				// and z order are therefore restored here, in that order.
				node.FixParentage(null);
				node.Host = host;
				node.PostDeserialize(host, resourceSpace);
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				// The serializer goes back to the cache even if deserialization failed.
				if (serializerElement != null)
				{
					SerializerCache.Instance.ReturnSerializer(serializerElement);
				}
				if (closeStream)
				{
					stream.Close();
				}
			}

			return node;
		}

		public static Node Deserialize(string path, object host)
		{
			// Deserialize closes this stream, because closeStream is true.
			FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			return Node.Deserialize(stream, null, true, host);
		}

		#endregion

		#region ---------- Resizing related
		/// <summary>
		/// Resize this node
		/// </summary>
		public virtual ResizeResult ResizeNode(float scaleX, float scaleY)
		{
			// preconcatenate new weights
			LayoutTransform.Scale(scaleX, scaleY);

			// terminate traversal
			return ResizeResult.Terminate;
		}

		/// <summary>
		/// Resize this node and recursively children due diligences
		/// </summary>
		public virtual void Resize(SizeF oldSize, SizeF newSize)
		{
			// Scales by the new size over the old, so 800 to 1200 gives 1.5. An old size of zero
			// gives infinity or NaN. The default ResizeNode returns Terminate, so children are
			// only visited by overrides that return Continue.
			ResizeResult result = this.ResizeNode(newSize.Width / oldSize.Width, newSize.Height / oldSize.Height);
			if (result == ResizeResult.Continue)
			{
				foreach (Node childNode in children)
				{
					// Every child receives the original old and new sizes, not a ratio already
					// applied by its parent.
					childNode.Resize(oldSize, newSize);
				}
			}
		}

		public void Scale(float xscale, float yscale)
		{
			ResizeResult result = this.ResizeNode(xscale, yscale);
			if (result == ResizeResult.Continue)
			{
				foreach (Node childNode in children)
				{
					childNode.Scale(xscale, yscale);
				}
			}
		}
		#endregion

		/// <summary>
		/// Invalidates the node when a bound property changes
		/// </summary>
		public virtual void OnBindingPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			this.Invalidate();
		}

		/// <summary>
		/// Called when data context is changed for purposes of additional intialization
		/// </summary>
		public virtual void OnDataContextChange(bool typechange)
		{
		}

		#endregion

		#region --------------- drawing

		/// <summary>
		/// Render delegate used by Draw method
		/// </summary>
		public delegate void DrawHandler(GraphicsState gs);
		private DrawHandler drawPreRender;
		private DrawHandler draw;
		private DrawHandler drawPostRender;
		
		/// <summary>
		/// Bind a routine that executes a pre-draw method, i.e. a callback before draw happens
		/// </summary>
		public event DrawHandler PreDraw
		{
			add {drawPreRender = (DrawHandler)Delegate.Combine(drawPreRender, value);}
			remove {drawPreRender = (DrawHandler)Delegate.Remove(drawPreRender, value);}
		}
		
		/// <summary>
		/// Bind a routine that executes a draw method
		/// </summary>
		public event DrawHandler Draw
		{
			add {draw = (DrawHandler)Delegate.Combine(draw, value);}
			remove {draw = (DrawHandler)Delegate.Remove(draw, value);}
		}
		
		// bind a routine that executes a post-draw method
		public event DrawHandler PostDraw
		{
			add {drawPostRender = (DrawHandler)Delegate.Combine(drawPostRender, value);}
			remove {drawPostRender = (DrawHandler)Delegate.Remove(drawPostRender, value);}
		}

		public virtual void OnInnerDraw(GraphicsState gs, bool isometric, int ixlevel, float separation)
		{
			ArrayList renderList = Children;

			if (isometric && ixlevel > 2)
			{
				// This shift comes before PushMatrix, so it stays in effect until the caller's own
				// PopMatrix.
				gs.Matrix.Translate(7.0f * separation, 7.0f * separation);
			}
			gs.PushMatrix();

			// recursively render children
			foreach (Node node in renderList)
			{
				// separation path for canvas types
				if (isometric && ixlevel > 2)
				{
					// The shift builds up with each sibling, so deeper isometric levels fan out
					// diagonally.
					gs.Matrix.Translate(7.0f * separation, 7.0f * separation);
				}

				if (node.Visible)
				{
					node.OnDraw(gs, isometric, ixlevel, separation);
				}
			}
			gs.PopMatrix();	
		}



		public static string NodeDrawBreak = String.Empty;
		public static string NodeDrawTrace = String.Empty;
		public virtual void OnDraw(GraphicsState gs, bool isometric, int ixlevel, float separation)
		{
			// A debugging aid. Setting NodeDrawBreak to an id breaks into the debugger whenever
			// that node is drawn.
			if (NodeDrawBreak != null && NodeDrawBreak != String.Empty)
			{
				if (NodeDrawBreak == Id)
				{
					System.Diagnostics.Debugger.Break();
				}
			}

			if (Visible)
			{
				gs.PushMatrix();

				// The node transform and then the layout transform, between push and pop, so they
				// reach only this subtree.
				gs.Matrix.Multiply(mtx);
				gs.Matrix.Multiply(mtxLayout);

				// establish isometric space
				if (isometric && ixlevel == 0)
				{
					using (Brush ptb = new SolidBrush(Color.FromArgb(80, 0x80, 0x80, 0xC8)))
					{
						gs.Graphics.FillRectangle(ptb, 0, 0, 2000, 2000);
					}
					gs.Matrix.Translate(450 - separation * 40, 100 - separation * 60);
					gs.Matrix.Scale(0.65f, 0.65f);
					gs.Matrix.Translate(600 - separation * 150, 0);
					gs.Matrix.Shear(0, -0.25f * separation);
					gs.Matrix.Translate(-600, 0);
				}

				if (drawPreRender != null)
				{
					drawPreRender(gs);
				}

				if (draw != null)
				{
					draw(gs);
				}

				// Children are drawn between the Draw and PostDraw handlers, one level deeper.
				this.OnInnerDraw(gs, isometric, ixlevel + 1, separation);

				if (drawPostRender != null)
				{
					drawPostRender(gs);
				}

				gs.PopMatrix();
			}
		}

		/// <summary>
		/// Draws the node to the target bitmap
		/// </summary>
		/// <param name="imageLock">Lock on the target image</param>
		/// <param name="mtx">Optional matrix applied before drawing</param>
		/// <param name="compositingMode">Compositing mode used while drawing</param>
		public void DrawTo(ImageLock imageLock, Matrix2D mtx, CompositingMode compositingMode)
		{
			// Extract the bitmap from the provided image lock/session object. 
			using (Bitmap bitmap = ImageManager.Instance.BitmapFromImageLock(imageLock))
			{		
				// The bitmap shares the lock's pixels, so drawing writes straight into them. Only
				// PArgb32bpp locks work here.
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					// Initialize gstate
					GraphicsState gs = new GraphicsState(g);
					gs.PushCompositingMode(compositingMode);

					// Supplement with supplied matrix
					if (mtx != null)
					{
						gs.Matrix.Multiply(mtx);
					}

					// Starts at level 0, not isometric, with the supplied matrix already applied.
					this.OnDraw(gs, false, 0, 0.0f);
					gs.PopCompositingMode();
				}
			}
		}

		/// <summary>
		/// Draws the node to the target bitmap
		/// </summary>
		/// <param name="imageLock">Lock on the target image</param>
		/// <param name="mtx">Optional matrix applied before drawing</param>
		public void DrawTo(ImageLock imageLock, Matrix2D mtx)
		{
			this.DrawTo(imageLock, mtx, CompositingMode.SourceOver);
		}

        #endregion

		#region --------------- hittesting

		/// <summary>
		/// Abstract virtual method that you can override to declare specific bounding regions
		/// </summary>
		public virtual bool Contains(float x, float y)
		{
			return false;
		}

		/// <summary>
		/// Overridable subhittesting event (allows you to 'promote' the hittest value)
		/// </summary>
		public virtual Node PromoteSubhit(Node node)
		{
			return node;
		}

		public Node OnHittest(int x, int y)
		{
			Node nodeMatch = null;

			// This is the same as ConversionMask_HostToNode, so the point ends up in this node's
			// own space.
			uint convertType = ConversionMask_Standard | ConversionMask_Layout | ConversionMask_Invert;

			// convert stylus coordinate to object coordinate space
			PointF parentSpace = this.Convert(new PointF (x, y), convertType);

			// recursively test leaf nodes first (starting from end of list, reverse order)
			if (nodeMatch == null)
			{
				// look for one provided by child list
				ArrayList children = Children;
				// Goes from the last child back to the first. Children are sorted by rising
				// zorder, so the topmost child is tested first. Each child converts the same host
				// x and y for itself.
				for(int ix = children.Count - 1; ix >= 0; ix--)
				{
					Node node = (Node)children[ix];
					if (node.Visible)
					{
						nodeMatch = node.OnHittest(x, y);
						if (nodeMatch != null)
						{
							break;
						}
					}
				}

				// nodes may promote their subnode before returning it back up the chain
				if (nodeMatch != null)
				{
					// Lets this node replace a child's hit with another node on the way up.
					nodeMatch = this.PromoteSubhit(nodeMatch);
				}
			}

			// if still null, use self hit testing
			if (nodeMatch == null)
			{
				// The node tests itself only when no child was hit, and only if it is both visible
				// and a hit target.
				if (this.Visible && this.HitTarget)
				{
					if (Contains(parentSpace.X, parentSpace.Y))
					{
						nodeMatch = this;
					}
				}
			}

			return nodeMatch;
		}

		#endregion

			
        #region --------------- bounds functions

		/// <summary>
		/// Returns the bounding box that owns the node -- override this for specific effect
		/// </summary>
		public virtual RectangleF BoundingBox
		{
			get
			{
				return new RectangleF(0, 0, 0, 0);
			}
		}
		
		public virtual RectangleF ModifyBoundingBox(RectangleF rect, double pixelAspect)
		{
			return rect;
		}

		public virtual object PrimaryObject
		{
			get
			{
				return this;
			}
		}

		#endregion


		#region --------------- protected housekeeping

		protected virtual void PostDeserialize(object host, object resourceSpace)
		{
			foreach (Node node in children)
			{
				node.PostDeserialize(host, resourceSpace);
			}
			// Children are post-processed before this node's list is sorted.
			ZSort();
		}

		/// <summary>
		/// Merges two System.Drawing.Rectangle objects
		/// </summary>
		protected static Rectangle MergeBoundingBox(System.Drawing.Rectangle rect1, System.Drawing.Rectangle rect2)
		{
			if (rect1.IsEmpty)
			{
				return rect2;
			}

			if (rect2.IsEmpty)
			{
				return rect1;
			}

			int leftside = Macro.min(rect1.Left, rect2.Left);
			int topside = Macro.min(rect1.Top, rect2.Top);
			int rightside = Macro.max(rect1.Right, rect2.Right);
			int bottomside = Macro.max(rect1.Bottom, rect2.Bottom);
			return new Rectangle(leftside, topside, rightside - leftside, bottomside - topside);
		}

		public static RectangleF MergeBoundingBox(RectangleF rect1, RectangleF rect2)
		{
			// RectangleF.IsEmpty is true for a zero or negative width or height, so flat boxes
			// drop out of the union.
			if (rect1.IsEmpty)
			{
				return rect2;
			}

			if (rect2.IsEmpty)
			{
				return rect1;
			}

			float leftside = Macro.min(rect1.Left, rect2.Left);
			float topside = Macro.min(rect1.Top, rect2.Top);
			float rightside = Macro.max(rect1.Right, rect2.Right);
			float bottomside = Macro.max(rect1.Bottom, rect2.Bottom);
			return new RectangleF(leftside, topside, rightside - leftside, bottomside - topside);
		}

		public static Rectangle ConvertToBoundingRectangle(RectangleF rectf)
		{
			// Rounds outward so the fractional box stays fully covered. For example, (0.5, 0.5, 2,
			// 2) becomes (0, 0, 3, 3).
			int leftside = (int)Math.Floor(rectf.Left);
			int topside = (int)Math.Floor(rectf.Top);
			int rightside = (int)Math.Ceiling(rectf.Right);
			int bottomside = (int)Math.Ceiling(rectf.Bottom);
			return new Rectangle(leftside, topside, rightside - leftside, bottomside - topside);
		}

		public static RectangleF ConvertToRectangle(Rectangle rect)
		{
			return new RectangleF((float)rect.Left, (float)rect.Top, (float)rect.Width, (float)rect.Height);
		}

        protected static RectangleF TransformBoundingBox(RectangleF rect1, Matrix2D mtx)
        {
			if (!rect1.IsEmpty)
			{
				// All four corners are transformed, so rotation or skew still yields the
				// axis-aligned box around the result.
				PointF [] ptfa = new PointF [4];
				ptfa[0] = new PointF(rect1.Left, rect1.Top);
				ptfa[1] = new PointF(rect1.Right, rect1.Top);
				ptfa[2] = new PointF(rect1.Right, rect1.Bottom);
				ptfa[3] = new PointF(rect1.Left, rect1.Bottom);
				mtx.TransformPoints(ptfa);

				float leftside = float.MaxValue;
				float topside = float.MaxValue;
				float rightside = Single.MinValue;
				float bottomside = Single.MinValue;
				foreach (PointF ptf in ptfa)
				{
					leftside = Macro.min(ptf.X, leftside);
					topside =  Macro.min(ptf.Y, topside);
					rightside = Macro.max(ptf.X, rightside);
					bottomside = Macro.max(ptf.Y, bottomside);
				}

				return new RectangleF(leftside, topside, rightside - leftside, bottomside - topside);
			}
			return rect1;
		}
		#endregion

		#region ---- misc private methods
		private Node Find (string parentPath, Regex regex, ref Node parent)
		{
			// The root's path starts with its own id. Children add "/" and their id.
			string path = parentPath + id;

			// latter occurrence forces a match to end at end of path string
			if (parent != null && regex.IsMatch(path))
			{
				// Only the last match is checked, and it must end where the path ends, so a match
				// in an ancestor's part of the path does not count.
				MatchCollection matches = regex.Matches(path);
				Match match = matches[matches.Count - 1];
				if (match.Index + match.Length == path.Length)
				{
					return this;
				}
			}
        
			Node nodeMatch = null;
			foreach (Node node in children)
			{
				// Reset before each child, so on success parent names the found node's parent,
				// which Remove uses.
				parent = this;
				nodeMatch = node.Find(path + "/", regex, ref parent);
				if (nodeMatch != null)
				{
					break;
				}
			}
			return nodeMatch;
		}

		private void FixParentage(Node parent)
		{
			this.parent = parent;
			foreach (Node node in children)
			{
				node.FixParentage(this);
			}
		}
		#endregion
		#region --------------- private DATA

		/// <summary>
		/// Every node starts with identity matrices.
		/// </summary>
		private	Matrix2D	mtx = new Matrix2D();
		private Matrix2D	mtxLayout = new Matrix2D();

		private Tags	activationTags = new Tags();
		private string binding = String.Empty;

		#endregion
	}
}
