using System;
using System.Xml.Serialization;

namespace Microsoft.Xml.Serialization.GeneratedAssembly
{
	/// <summary>
	/// The serializer contract of this assembly: it serves the one serializer of the node tree,
	/// built once and shared (XmlSerializer instances are thread safe).
	/// </summary>
	public class XmlSerializerContract
	{
		private static readonly object creationLock = new object();
		private static XmlSerializer nodeSerializer = null;

		public bool CanSerialize(Type type)
		{
			return type == typeof(TelveTix.CoreGraphics.Node);
		}

		/// <summary>
		/// Only the Node type is served; other types get null. The lock makes the serializer get
		/// built once even when first requested from several threads.
		/// </summary>
		public XmlSerializer GetSerializer(Type type)
		{
			if (!CanSerialize(type))
			{
				return null;
			}

			lock (creationLock)
			{
				if (nodeSerializer == null)
				{
					nodeSerializer = new XmlSerializer(type);
				}
				return nodeSerializer;
			}
		}
	}
}
