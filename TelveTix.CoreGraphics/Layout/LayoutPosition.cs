using System;
using System.Xml.Serialization;

namespace TelveTix.CoreGraphics.Layout
{
	/// <summary>
	/// Class that stores the position data for use in both text and node layout
	/// </summary>
	public class LayoutPosition
	{
		#region Constructors

		/// <summary>
		/// Either component may be null; with IsNullable the serializer writes a nil element rather
		/// than leaving the element out.
		/// </summary>
		private LayoutValue lvX, lvY;
		/// <summary>
		/// When the type attribute is absent or never set, this stays at Default, the enum's first
		/// member.
		/// </summary>
		private PositionType type;

		/// <summary>
		/// Empty constructor
		/// </summary>
		public LayoutPosition()
		{
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the X component of the position
		/// </summary>
		[XmlElement(ElementName="x", IsNullable=true)]
		public LayoutValue X
		{
			get { return lvX; }
			set { lvX = value; }
		}

		/// <summary>
		/// Gets or sets the Y component of the position
		/// </summary>
		[XmlElement(ElementName="y", IsNullable=true)]
		public LayoutValue Y
		{
			get { return lvY; }
			set { lvY = value; }
		}

		/// <summary>
		/// Gets or sets the position type
		/// </summary>
		[XmlAttribute("type")]
		public PositionType Type
		{
			get { return type; }
			set { type = value; }
		}

		#endregion

		#region Types

		/// <summary>
		/// Defines the position type
		/// </summary>
		public enum PositionType
		{
			/// <summary>
			/// Default position
			/// </summary>
			Default,

			/// <summary>
			/// Relative to parent container
			/// </summary>
			Relative
		}

		#endregion
	}
}
