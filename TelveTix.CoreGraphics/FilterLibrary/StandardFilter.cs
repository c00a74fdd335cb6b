/*
 * Base class for image filters, supplying enable state, unit conversion, preset loading, XML
 * dumping and property interpolation. Derived filters either subscribe to InplaceProcessCore or
 * ProcessCore, or override Process outright. The base Process dispatches to whichever callback is
 * present and disposes a replaced input. The XmlInclude list lets an XmlSerializer built for
 * StandardFilter read and write each listed subclass, which XMLDump and CreateFromPreset both rely
 * on. Interpolate uses reflection to blend the displayed double properties of two filters of the
 * same type.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Xml.Serialization;
using System.IO;
using System.Collections;
using System.Globalization;
using TelveTix.CoreGraphics;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	/// <summary>
	/// implements basic interpolation and (skeletal) XML-serialization for filter objects
	/// in the library
	/// </summary>
	[XmlInclude(typeof(DropShadow))]
	[XmlInclude(typeof(ColorBlend))]
	[XmlInclude(typeof(MaskGenerator))]
	[XmlInclude(typeof(Opacity))]
	[XmlInclude(typeof(GaussianBlur))]
	[XmlInclude(typeof(DirectionalBlur))]
	[XmlInclude(typeof(Glow))]
	[XmlInclude(typeof(Defocus))]
	[XmlInclude(typeof(Desaturate))]
	[XmlInclude(typeof(ClipRestore))]
	[XmlInclude(typeof(Focus))]
	[XmlInclude(typeof(Softlight))]
	[XmlInclude(typeof(HslAdjust))]
	[XmlInclude(typeof(FillLight))]
	[XmlInclude(typeof(EdgeDetect))]
	[XmlInclude(typeof(UnsharpMask))]
	[XmlInclude(typeof(SelectiveSharpen))]
	[XmlInclude(typeof(SelectiveBlur))]
	[XmlInclude(typeof(Sepia))]
	[XmlInclude(typeof(Vignette))]
	[XmlInclude(typeof(Glint))]
	[XmlInclude(typeof(Reflection))]
	[XmlInclude(typeof(Stroke))]
	[XmlInclude(typeof(RadialBlur))]
	[XmlInclude(typeof(Rays))]
	[XmlInclude(typeof(Glare))]
	[XmlInclude(typeof(Starburst))]
	[XmlInclude(typeof(Shapes))]
	[XmlInclude(typeof(GlowPro))]
	public class StandardFilter : IStandardFilter, IFilter
	{   
		bool enabled = true;
		/// <summary>
		/// hook to enable simple file dumping of a given filter
		/// to xmldump.xml
		/// </summary>
		[DisplayAttribute ("Generate XML",-2,Tags="Debug",Category="*"),XmlIgnore]
		public bool XMLDump{
			// Reads always return false, so the property acts only as a trigger when set to true.
			get{ return false;}
			set{
				if (value){
					FileStream fs = null;
					try{
						string strFile = "xmldump.xml";
						fs = new FileStream(strFile,FileMode.Create,FileAccess.ReadWrite,FileShare.None);
						XmlAttributeOverrides attrOver = new XmlAttributeOverrides();
						XmlAttributes attrs = new XmlAttributes();
						attrs.XmlIgnore = true;
						// Ignoring Size and Location means rectangles are written only through
						// their other read-write members, without duplicating the same numbers.
						attrOver.Add(typeof(RectangleF),"Size",attrs);
						attrOver.Add(typeof(RectangleF),"Location",attrs);
						XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(StandardFilter),attrOver);
						xs.Serialize(fs,this);
						fs.Close();
						// Launches notepad.exe on the dump. Any failure here or while writing is
						// swallowed by the empty catch.
						ProcessStartInfo psi = new ProcessStartInfo("notepad.exe ",strFile);
						System.Diagnostics.Process.Start(psi);
					}
					catch(Exception){}
					finally{
						if (null!=fs){fs.Close();}
					}
				}
			}
		}
	
		/// <summary>
		/// indicates if this filter has effect
		/// </summary>
		public virtual bool HasEffect{
			get{ return true;}
		}

		public enum FilterUnit{
			Percent,Pixel
		}

		protected delegate ImageLock ProcessCallback(ImageLock imageSrc, double pixelaspect);
		protected delegate void InplaceProcessCallback(ImageLock image, double pixelaspect);

		/// <summary>
		/// Defaults to Percent, the first FilterUnit member, and decides how GetPixelValue scales
		/// its input.
		/// </summary>
		private FilterUnit unitType;
		[DisplayAttribute("Enabled",-1,Tags="Enable")]
		public bool Enabled{
			get { return enabled;}
			set{
				enabled = value;
			}
		}
		/// <summary>
		/// sets the passed-in dimension to pixel or percent
		/// </summary>
		public double GetPixelValue(double val, double width, double height, double pixelAspect, bool vertical){
			double ret = val;

			// A Percent value is a fraction of the width for both axes, and pixel aspect then
			// shrinks one axis. For example, 0.02 of width 500 at aspect 2 gives 5 horizontally
			// and 10 vertically.
			switch(unitType){
				case FilterUnit.Percent :
					double dim = width;
					if (pixelAspect>=1){
						ret = val*dim / (vertical ? 1 : pixelAspect);
					}
					else{
						ret = val*dim*(vertical? pixelAspect : 1);
					}
					break;
				// Pixel values get the same aspect correction without scaling: 10 at aspect 0.5
				// stays 10 horizontally and becomes 5 vertically.
				case FilterUnit.Pixel :
					if (pixelAspect>=1){
						ret = val / (vertical ? 1 : pixelAspect);
					}
					else{
						ret = val*(vertical? pixelAspect : 1);
					}
					break;
			}
			return ret;
		}

		protected event ProcessCallback ProcessCore;
		protected event InplaceProcessCallback InplaceProcessCore;

		bool expandBoundingBox = true;
		public bool ExpandBoundingBox{
			get{ return expandBoundingBox;}
			set{ expandBoundingBox = value;}
		}

		public virtual ImageLock Process(ImageLock image, double pixelaspect){
			// A disabled filter, or one whose HasEffect is false, returns the input untouched.
			ImageLock result = image;
			if (Enabled && HasEffect){
				try{
					// The in-place callback takes priority; when it runs, result stays the input
					// image.
					if (null!=InplaceProcessCore){
						InplaceProcessCore(image, pixelaspect);
					}
					else if (null!=ProcessCore){
						result = ProcessCore(image, pixelaspect);
					}
				}
				catch(Exception ex){ throw ex; }
				finally{
					// A new image from ProcessCore replaces the input, which is disposed so the
					// caller holds only the returned lock. If neither callback is subscribed, or
					// ProcessCore throws, result is still the input and nothing is disposed.
					if (result != image){
						image.Dispose();
					}
				}
			}
			return result;
		}

		public virtual RectangleF ModifyBoundingRect(RectangleF rect, double pixelAspect){
			return rect;
		}

		SortedList presetDescriptions;
		public string[] PresetDescriptions{
			get{

				// Built on the first read and cached for later reads.
				if (null==presetDescriptions){
					presetDescriptions = new SortedList();
					string[] names = ResManager.GetResourceNames(this);
					// Matching resources are named prefix, then type name, then
					// .Preset.index.description.xml. The remainder after this prefix must split
					// into exactly three dot-separated parts, so descriptions containing dots are
					// skipped.
					string sPath = ResManager.ResourcePath(this, string.Empty) + GetType().Name + ".Preset.";
					foreach(string name in names){
						int ix = name.IndexOf(sPath);
						if (ix>=0){
							string n = name.Substring(ix+sPath.Length);
							string[] parts = n.Split('.');
							if (3==parts.Length){
								// A non-numeric index makes int.Parse throw, and a repeated index
								// makes SortedList.Add throw.
								int index = int.Parse(parts[0]);
								presetDescriptions.Add(index, parts[1]);
							}
						}
					}
				}
				// Descriptions come back ordered by numeric index, not by name.
				string[] ret = new string[presetDescriptions.Count];
				if (presetDescriptions.Count>0){
					presetDescriptions.Values.CopyTo(ret, 0);
				}
				return ret;
			}
		}

		public static StandardFilter CreateFromPreset(Type type, int index, string description){
			// Builds the same name layout that PresetDescriptions parses; type Glow, index 2 and
			// description Soft give Glow.Preset.2.Soft.xml.
			string name = type.Name + ".Preset." + index.ToString(CultureInfo.InvariantCulture)+"."+description+".xml";
			Stream st = null;
			try{
				st = ResManager.GetStream(type, name);
				// A missing resource, a deserialization failure or a root that does not cast to
				// StandardFilter all end in a null return.
				if (null!=st){
					XmlSerializer xs = new XmlSerializer(typeof(StandardFilter));
					return (StandardFilter)xs.Deserialize(st);
				}
			}
			catch (Exception){}
			finally{
				if (null!=st){
					st.Close();
				}
			}
			return null;
		}

		public FilterUnit DefaultUnitType{
			get{ return unitType;}
			set{ unitType = value;}
		}

		public virtual void Interpolate(StandardFilter filterTo, double progress){
			//perform an interpolation using visible properties that are readable, writable,
			//and of type double
			Type type1 = this.GetType();
			// A target of a different runtime type leaves this filter unchanged.
			if (!type1.Equals(filterTo.GetType())){
				return;
			}
			PropertyInfo[] props = type1.GetProperties();
			foreach(PropertyInfo pi in props){
				// Only read-write properties that carry a DisplayAttribute take part, and
				// object-typed ones are skipped.
				if (!pi.CanRead || !pi.CanWrite || pi.PropertyType.FullName==typeof(object).FullName){
					continue;
				}
				DisplayAttribute[] attrs = (DisplayAttribute[])pi.GetCustomAttributes(typeof(DisplayAttribute), true);
				if (null!=attrs && attrs.Length>0){
					try{
						if (pi.PropertyType.FullName == typeof(double).FullName){
							double val0 = (double)(DataBinding.GetProperty(this,pi.Name));
							double val1 = (double)(DataBinding.GetProperty(filterTo,pi.Name));
							NumberAttribute[] nattrs = (NumberAttribute[])pi.GetCustomAttributes(typeof(NumberAttribute), true);
							// A positive Quantum on the NumberAttribute steps progress down to its
							// multiples: progress 0.37 with quantum 0.25 gives floor(1.48)*0.25 =
							// 0.25.
							double progressUsed = progress;
							if (null!=nattrs && nattrs.Length>0){
								double quantum = nattrs[0].Quantum;
								if (quantum>0){
									progressUsed = Math.Floor(progress/quantum)*quantum;
								}
							}
							// The blend reads this filter's current value and writes the result
							// back into it. Repeated calls toward the same target therefore
							// compound instead of starting from a fixed value.
							double val = val0*(1-progressUsed)+val1*progressUsed;
							bool bSet = false;
							DataBinding.SetProperty(this, pi.Name, val, out bSet);
						}
						else if (typeof(StandardFilter).IsAssignableFrom(pi.PropertyType)){
							StandardFilter child1 = (StandardFilter)(DataBinding.GetProperty(this, pi.Name));
							StandardFilter child2 = (StandardFilter)(DataBinding.GetProperty(filterTo, pi.Name));
							child1.Interpolate(child2, progress);
						}
					}
					catch(Exception){
						//ignore bad interpolation
					}
				}
			}
		}
	}
}
