using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;

namespace TelveTix.CorePrimitives
{
	/// <summary>
	/// Static reflection helpers that read and write properties through dotted paths such as
	/// "Object1.Object2.Property".
	/// </summary>
	public class DataBinding
	{
		public DataBinding()
		{
	
		}		

		/// <summary>
		/// Returns the property for a particular object
		/// </summary>
		/// <param name="obj">Object to search for</param>
		/// <param name="propertyPath">Path to property within object (example Object1.Object2.Property)</param>
		/// <returns>Null if no property found, otherwise returns property</returns>
		static public PropertyInfo PropertyInfo(object obj, string propertyPath)
		{
			string [] path;
			
			// Example: for "A.B.C" the getters of A and B are invoked. C is then looked up on the
			// runtime type of B's value, not on its declared type.
			path = propertyPath.Split('.');

			// simplify function - return null is property isn't found
			PropertyInfo propInfo = null;

			// walk down the property tree as needed
			for (int ix = 0; ix < path.Length; ix++)
			{
				// Only public properties are found; an unknown name ends the walk with null.
				propInfo = obj.GetType().GetProperty(path[ix]);

				if (propInfo != null)
				{
					if (ix == path.Length - 1)
					{
						break;
					}

					MethodInfo methodInfo = propInfo.GetGetMethod();
					obj = methodInfo.Invoke(obj, new object[] {});

					// A null intermediate value also yields null, the same as an unknown name.
					if (obj != null)
					{
						continue;
					}

					// can't find next property
					return null;
				}
				else
				{
					return null;
				}
			}

			return propInfo;
		}

		/// <summary>
		/// Retrieves a particular attribute of a particular property
		/// </summary>
		/// <param name="obj">The object with the property</param>
		/// <param name="propertyPath">Path to the property within the object</param>
		/// <param name="attributeType">The type of attribute to retrieve</param>
		/// <returns>Returns null if no attribute found.  Otherwise, returns the attribute (which takes some casting)</returns>
		static public object GetAttribute(object obj, string propertyPath, Type attributeType)
		{
			PropertyInfo propertyInfo = PropertyInfo(obj, propertyPath);
			if (propertyInfo == null)
			{
				return null;
			}

			// Inherited attributes count too; when several match, only the first is returned.
			object [] attr = propertyInfo.GetCustomAttributes(attributeType, true);

			if (attr.Length > 0)
			{
				return attr[0];
			}

			return null;
		}

		/// <summary>
		/// Returns the object holding the last property of a path
		/// </summary>
		static private object Owner(object obj, string propertyPath)
		{
			int ix = propertyPath.LastIndexOf('.');

			// Returns the object the last property must be invoked on: for "A.B.C" the value of
			// "A.B", for "C" obj itself.
			return (ix < 0) ? obj : GetProperty(obj, propertyPath.Substring(0, ix));
		}

		/// <summary>
		/// Gets a property within an object
		/// </summary>
		/// <param name="obj">Object to read</param>
		/// <param name="path">Path to property within object</param>
		static public object GetProperty(object obj, string path)
		{
			PropertyInfo propertyInfo = PropertyInfo(obj, path);

			if (propertyInfo == null)
			{
				throw new ArgumentException("property path(" + path + ") could not be found");
			}

			MethodInfo getMethodInfo = propertyInfo.GetGetMethod();

			// Owner walks the path again, so intermediate getters run twice per read.
			return getMethodInfo.Invoke(Owner(obj, path), new object [] {});
		}

		/// <summary>
		/// Sets a property within an object
		/// </summary>
		/// <param name="obj">Object to modify</param>
		/// <param name="path">Path to property within object</param>
		/// <param name="newvalue">Value to update property with</param>
		static public object SetProperty(object obj, string path, object newvalue, out bool peerModifier)
		{
			peerModifier = false;

			// Any failure here is swallowed: an unknown path, a missing setter or a setter that
			// throws. Null is returned and peerModifier stays false. A successful set can also
			// read back null.
			try
			{
				PropertyInfo propertyInfo = PropertyInfo(obj, path);

				if (propertyInfo == null)
				{
					throw new ArgumentException("property path(" + path + ") could not be found");
				}

				MethodInfo setMethodInfo = propertyInfo.GetSetMethod();

				setMethodInfo.Invoke(Owner(obj, path), new object [] { newvalue });

				PeerModifierAttribute [] peers = (PeerModifierAttribute [])propertyInfo.GetCustomAttributes(typeof(PeerModifierAttribute), true);

				peerModifier = (peers != null && peers.Length > 0);

				MethodInfo getMethodInfo = propertyInfo.GetGetMethod();

				// Returns the value read back after the set, so callers see what the setter
				// actually stored.
				return getMethodInfo.Invoke(Owner(obj, path), new object [] {});
			}
			catch (Exception)
			{
			}

			return null;
		}

		/// <summary>
		/// Converts the text with the TypeConverter for the property's type, e.g. "12" becomes the
		/// int 12 for an int property. Failures are swallowed as in the other overload.
		/// </summary>
		static public void SetProperty(object obj, string path, string stringValue, out bool peerModifier)
		{
			peerModifier = false;

			try
			{
				PropertyInfo propertyInfo = PropertyInfo(obj, path);

				TypeConverter tc = TypeDescriptor.GetConverter(propertyInfo.PropertyType);

				object value = tc.ConvertFrom(stringValue);

				MethodInfo setMethodInfo = propertyInfo.GetSetMethod();

				setMethodInfo.Invoke(Owner(obj, path), new object [] { value });

				PeerModifierAttribute [] peers = (PeerModifierAttribute [])propertyInfo.GetCustomAttributes(typeof(PeerModifierAttribute), true);

				peerModifier = (peers != null && peers.Length > 0);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Also false when the path cannot be resolved.
		/// </summary>
		static public bool IsPeerModifier(object obj, string path)
		{
			try
			{
				PropertyInfo propertyInfo = PropertyInfo(obj, path);

				PeerModifierAttribute [] peers = (PeerModifierAttribute [])propertyInfo.GetCustomAttributes(typeof(PeerModifierAttribute), true);

				if (peers != null && peers.Length > 0)
				{
					return true;
				}
			}
			catch (Exception)
			{
			}

			return false;
		}
	}

	/// <summary>
	/// Describes how a property is displayed in an editor
	/// </summary>
	public class DisplayAttribute : System.Attribute 
	{
		public int Order = 0;

		public string DisplayName = string.Empty;

		public string Tags = string.Empty;

		/// <summary>
		/// Typed as object, so any value can serve as a category; it defaults to an empty string.
		/// </summary>
		public object Category = string.Empty;

		public DisplayAttribute()
		{
		}

		public DisplayAttribute(string displayName)
		{
			this.DisplayName = displayName;
		}

		public DisplayAttribute(string displayName, int order)
		{
			this.DisplayName = displayName;
			this.Order = order;
		}
	}

    /// <summary>
    /// Used to cause a custom designer class to go retrieve the property again since it's likely to have changed because
    /// of a relationship with other properties
    /// </summary>
    public class PeerModifierAttribute : System.Attribute 
    {
        public PeerModifierAttribute()
        {
        }
    }

	public class CanvasAttribute : Attribute
	{
		public enum CanvasType { Shapes, Strokes, FullEditor };

		public CanvasType Type;

		public CanvasAttribute(CanvasType type)
		{
			Type = type;
		}
	}

	public class EnumAttribute : Attribute
	{
		public enum EnumCategory { Generic, PropertyTab };

		public readonly EnumCategory Category;
		public EnumAttribute(EnumCategory category)
		{
			Category = category;
		}
	}

	public class StringListAttribute : Attribute
	{
		public enum StringListCategory { Generic, PropertyTab };

		public readonly StringListCategory Category;
		public StringListAttribute(StringListCategory category)
		{
			Category = category;
		}
	}

	public class NumberAttribute : Attribute
	{
		public enum NumericCategory { Generic, Hue, Angle, Limit, Balance };

		public double Min;
		public double Max;
		public double Neutral;
		public double Quantum;
		
		// Numeric Information
		public NumericCategory Category;

		public bool NumericEntry = true;		// Determines whether the editor is a numeric entry editor or a slider editor
		public int DecimalDigits = 2;			// The number of decimal digits to display for numeric entries
		public double DisplayScaler = 1.0;		// Scaler factor between the way the value is scaled in the class and the way it's displayed


		/// <summary>
		/// Quantum stays 0, DisplayScaler 1.0 and Category Generic.
		/// </summary>
		public NumberAttribute(double min, double max, double neutral)
		{
			Min = min;
			Max = max;
			Neutral = neutral;
		}

		/// <summary>
		/// Category stays Generic.
		/// </summary>
		public NumberAttribute(double min, double max, double neutral, double quantum, double displayScaler)
		{
			Min = min;
			Max = max;
			Quantum = quantum;
			Neutral = neutral;
			DisplayScaler = displayScaler;
		}

		public NumberAttribute(double min, double max, double neutral, double quantum, double displayScaler, NumericCategory category)
		{
			Min = min;
			Max = max;
			Quantum = quantum;
			Neutral = neutral;
			DisplayScaler = displayScaler;

			Category = category;
		}
	}
}
