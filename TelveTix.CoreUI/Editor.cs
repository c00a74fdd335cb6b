using System;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;

namespace TelveTix.CoreUI
{
	/// <summary>
	/// A widget that edits the property named by its Binding on its active data context.
	/// </summary>
	public class Editor : Widget
	{
		public enum UIStyle
		{
			Default,
			System,
			Light,
			CheckBox
		}

		public delegate void ChangeHandler(Node editor, bool peerModifier);
		public delegate void LazyNotifyChangeHandler();

		public event ChangeHandler Changed;
		public event LazyNotifyChangeHandler LazyNotifyChanged;

		/// <summary>
		/// Raised when the editor is taken out of its host's tree.
		/// </summary>
		public event CloseHandler Closed;

		private UIStyle visualStyle = UIStyle.Default;
		private bool lazyNotification = true;
		private Tags parameterMaskTags = new Tags();
		/// <summary>
		/// Set once a host is seen, so Closed fires when the editor leaves a host, but not while it
		/// has never had one.
		/// </summary>
		private bool hosted;

		public Editor()
		{
			HostChanged += new HostChangedHandler(Editor_HostChanged);
		}

		public UIStyle VisualStyle
		{
			get { return visualStyle; }
			set { visualStyle = value; }
		}

		public virtual bool IsSupportedType(Type type)
		{
			// The base editor supports no type; subclasses override this.
			return false;
		}

		/// <summary>
		/// Tells listeners the bound value changed; peerModifier means other properties may have changed too.
		/// </summary>
		public void NotifyChange(bool peerModifier)
		{
			// A true peerModifier tells listeners to re-read other properties too, since this
			// change may have altered them.
			if (Changed != null)
				Changed(this, peerModifier);
		}

		/// <summary>
		/// True: notify once an interaction ends; false: notify while it goes on.
		/// </summary>
		public bool LazyNotification
		{
			get { return lazyNotification; }
			set
			{
				// LazyNotifyChanged is raised only when the value actually changes.
				if (lazyNotification != value)
				{
					lazyNotification = value;
					if (LazyNotifyChanged != null)
						LazyNotifyChanged();
				}
			}
		}

		/// <summary>
		/// Properties whose display tags are in this set are not shown.
		/// </summary>
		public Tags ParameterMaskTags
		{
			get { return parameterMaskTags; }
		}

		private void Editor_HostChanged()
		{
			if (Host != null)
			{
				hosted = true;
			}
			else if (hosted)
			{
				hosted = false;
				if (Closed != null)
					Closed();
			}
		}
	}
}
