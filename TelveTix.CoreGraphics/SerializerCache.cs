/*
 * Singleton that supplies XmlSerializer instances. Types the pregenerated XmlSerializerContract
 * can handle get its serializer, and any other type gets a newly constructed XmlSerializer on each
 * call. Each serializer is returned wrapped together with the type's full name.
 */
using System;
using System.Xml.Serialization;

namespace TelveTix.CoreGraphics
{
	/// <summary>
	/// Summary description for SerializerCache.
	/// </summary>
	public class SerializerCache
	{
		#region Construction...
		//  Construction...
		public class SerializerElement
		{
			public readonly string TypeName;
			public readonly XmlSerializer Serializer;

			public SerializerElement(string typename, XmlSerializer serializer)
			{
				TypeName = typename;
				Serializer = serializer;
			}
		}
		
		public static SerializerCache Instance
		{
			get { return StaticConstructor.Instance; }
		}
		#endregion
		
		#region Methods...
		public SerializerElement GetSerializer(Type type)
		{
			XmlSerializer serializer = null;
			
			if (this.contract.CanSerialize(type))
			{
				serializer = this.contract.GetSerializer(type);
			}
			else
			{		
				// Constructing an XmlSerializer generates serialization code at run time, which is
				// the cost the pregenerated contract avoids.
				serializer = new XmlSerializer(type);
			}
			
			return new SerializerElement(type.FullName, serializer);
		}
		
		public void ReturnSerializer(SerializerElement cache)
		{
		}
		#endregion
		
		#region Data...
		Microsoft.Xml.Serialization.GeneratedAssembly.XmlSerializerContract contract = new Microsoft.Xml.Serialization.GeneratedAssembly.XmlSerializerContract();
		
		#region SingletonConstruction...
		/// <summary>
		/// The nested class with an explicit static constructor delays creating the instance until
		/// Instance is first read.
		/// </summary>
		private class StaticConstructor
		{
			//  Static constructor which constructs the singleton...
			static StaticConstructor()
			{}
			
			static internal readonly SerializerCache Instance = new SerializerCache();
		}
		
		//  Construction...
		private SerializerCache()
		{}
		#endregion
		#endregion
	}
}
