using System;
using System.IO;
using System.Reflection;

namespace TelveTix.CorePrimitives
{
	/// <summary>
	/// Helper for accessing embedded resources
	/// </summary>
	public class ResManager
	{
		/// <summary>
		/// Get a stream to a resource
		/// </summary>
		/// <param name="obj">Object containing resource</param>
		/// <param name="name">The name of the resource</param>
		/// <returns>The Stream if the resource exists, null otherwise.</returns>
		static public Stream GetStream(object obj, string name)
		{			
			// Uses the runtime type, so for a subclass the resource is looked up in the subclass's
			// assembly and namespace.
			return GetStream(obj.GetType(), name);
		}
		
		/// <summary>
		/// Get a stream to a resource
		/// </summary>
		/// <param name="type">Type of object containing resource</param>
		/// <param name="name">The name of the resource</param>
		/// <returns>The Stream if the resource exists, null otherwise.</returns>
		static public Stream GetStream(Type type, string name)
		{
			// Retrieve the assembly in which the specified type resides
			Assembly asm = type.Assembly;

			// Create a path to the resource based on the type
			string path = ResourcePath(type, name);

			// Open a stream to the resource in the assembly
			return asm.GetManifestResourceStream(path);
		}

        /// <summary>
        /// Lists all of the resources in an assembly for a particular type
        /// </summary>
        /// <param name="obj">The object whose type will be used to determine the assembly to enumerate</param>
        /// <returns>Returns an array of strings containing the names of the resources in the assembly</returns>
        static public string[] GetResourceNames(object obj)
        {
            Type type = obj.GetType();

            // Retrieve the assembly in which the specified type resides
            Assembly asm = type.Assembly;

            // Returns every resource in the assembly, not only those under the type's namespace.
            return asm.GetManifestResourceNames();
        }
		
		static public string GetFileAsString(object obj, string name)
		{
			
			Stream stream = null;
			StreamReader sr = null;

			try
			{
				stream = GetStream(obj, name);

				// GetStream returns null for an unknown name, and StreamReader then throws
				// ArgumentNullException. A missing resource therefore surfaces as an exception
				// here.
				sr = new StreamReader(stream);

				// Text is decoded as UTF-8 unless a byte order mark says otherwise.
				return sr.ReadToEnd();
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				// Closing the reader also closes the stream; closing both is harmless.
				if (stream != null)
				{
					stream.Close();
				}

				if (sr != null)
				{
					sr.Close();
				}
			}
		}

		/// <summary>
		/// Create a path to the resource using the type and the name
		/// </summary>
		/// <param name="obj">Object that contains the resource</param>
		/// <param name="name">The name of the resource</param>
		/// <returns></returns>
		static public string ResourcePath(object obj, string name)
		{			
			// Example: a type in namespace Foo.Bar with name "skin.xml" gives
			// "Foo.Bar.Resources.skin.xml". A type with no namespace gives ".Resources.skin.xml".
			return ResourcePath(obj.GetType(), name);
		}

		/// <summary>
		/// Create a path to the resource using the type and the name
		/// </summary>
		/// <param name="type">Type of the object that contains the resource</param>
		/// <returns></returns>
		static public string ResourcePath(Type type, string name)
		{
			// Create a path to the resource based on the type
			return type.Namespace + ".Resources." + name;
		}
	}
}
