/*
 * Stores a layout length as a number plus a unit (pixels, ems or percent), with an optional second
 * term in its own unit, and converts the sum to any unit on demand. XML serialization goes through
 * the string properties. They write the main term as element text and the offset as an offset
 * attribute, such as 50% with offset 10px. Percent is kept internally as a fraction, so "50%"
 * holds 0.5. GetValue converts each term separately with getValue and adds them.
 */
using System;
using System.Xml.Serialization;
using System.Globalization;

namespace TelveTix.CoreGraphics.Layout{
	public class LayoutValue{
		public enum UnitType{
			Pixel, Em, Percent
		}
		private double val;
		private UnitType type;

		public LayoutValue(){
		}

		public LayoutValue(double val, UnitType type){
			this.val = val;
			this.type = type;
		}

		public LayoutValue(double val, UnitType type, double offset, UnitType offsetType){
			this.val = val;
			this.type = type; 
			this.offset = offset;
			OffsetType = offsetType;
		}

		/// <summary>
		/// Percent is multiplied by 100 on output, so 0.5 prints as "50%"; invariant culture keeps
		/// the decimal separator a dot.
		/// </summary>
		private static string toString(double val, UnitType type){
			switch(type){
				case UnitType.Em :
					return val.ToString(CultureInfo.InvariantCulture) + "em";
				case UnitType.Percent :
					double value = val * 100;
					return value.ToString(CultureInfo.InvariantCulture) + "%";
				case UnitType.Pixel :
				default :
					return val.ToString(CultureInfo.InvariantCulture) + "px";
			}
		}
		private static double fromString(string str, out UnitType unit){
			// Text without a recognized suffix is read as pixels. "%" is tested before "em" and
			// "px", and a number that fails to parse throws.
			string valString = str.ToLower().Trim();
			double scale = 1;
			unit = UnitType.Pixel;
			if(valString.EndsWith("%")){
				unit = UnitType.Percent;
				scale = .01 ;
				valString = valString.Substring(0, valString.IndexOf("%"));
			}
			else if(valString.EndsWith("em")){
				unit = UnitType.Em;
				valString = valString.Substring(0, valString.IndexOf("em"));
			}	
			else if(valString.EndsWith("px")){
				unit = UnitType.Pixel;
				valString = valString.Substring(0, valString.IndexOf("px"));
			}

			double value = 0;
			try{
				value = double.Parse(valString, CultureInfo.InvariantCulture) * scale;
			}
			catch(Exception e){
				throw e;
			}
			return value;
		}

		double offset;
		UnitType offsetType;

		[XmlAttribute("offset")]
		public string _offset{
			get{return toString(offset, offsetType);}
			set{offset = fromString(value, out offsetType);}
		}

		[XmlText]
		public string _valuestring{
			get{ return toString(val, type); }
			set{ val = fromString(value, out type); }
		}

		[XmlIgnore]
		public UnitType Type{
			get{return type;}
			set{type = value;}
		}

		[XmlIgnore]
		public double Value{
			get{ return val;}
			set { val = value;}
		}

		[XmlIgnore]
		public UnitType OffsetType{
			get{return offsetType;}
			set{offsetType = value;}
		}

		[XmlIgnore]
		public double Offset{
			get{ return offset;}
			set{ offset = value;}
		}
		
		/// <summary>
		/// Converts one term between units. Em terms use unitEmInPixels and percent terms use
		/// dimension, the size the percentage is taken of. For example, 0.25 Percent to Pixel with
		/// dimension 400 gives 100, and 24 Pixel to Em with 12-pixel ems gives 2.
		/// </summary>
		static double getValue(double val, UnitType type, UnitType targetType, double unitEmInPixels, double dimension){
			double ret = 0;
			switch(targetType){
				case UnitType.Pixel :
					switch(type){
						case UnitType.Pixel :
							ret = val;
							break;
						case UnitType.Percent :
							// An infinite dimension makes any percentage infinite in pixels,
							// whatever its value.
							if (double.IsInfinity(dimension)){
								ret = dimension;
							}
							else{
								ret = val*dimension;
							}
							break;
						case UnitType.Em :
							ret = val*unitEmInPixels;
							break;
					}
					break;
				case UnitType.Percent :
					switch(type){
						case UnitType.Pixel :
							// A zero dimension throws, while an infinite one maps the value to 0
							// percent.
							if (Math.Abs(dimension)<=double.Epsilon){
								throw new DivideByZeroException("layout value:pixel");
							}
							if (double.IsInfinity(dimension)){
								ret = 0;
							}
							else{
								ret = val/dimension;
							}
							break;
						case UnitType.Percent :
							ret = val;
							break;
						case UnitType.Em :
							if (Math.Abs(dimension)<=double.Epsilon){
								throw new DivideByZeroException("layout value:em");
							}
							if (double.IsInfinity(dimension)){
								ret = 0;
							}
							else{
								ret = val*unitEmInPixels/dimension;
							}
							break;
					}
					break;
				case UnitType.Em :
					switch(type){
						case UnitType.Pixel :
							// Converting to em divides by the em size, so a zero em size throws
							// instead of returning infinity.
							if (Math.Abs(unitEmInPixels)<=double.Epsilon){
								throw new DivideByZeroException("layout value:em in pix");
							}
							ret = val/unitEmInPixels;
							break;
						case UnitType.Percent :
							if (Math.Abs(unitEmInPixels)<=double.Epsilon){
								throw new DivideByZeroException("layout value:em in pix");
							}
							ret = val*dimension/unitEmInPixels;
							break;
						case UnitType.Em :
							ret = val;
							break;
					}
					break;
			}
			return ret;
		}

		public double GetValue(UnitType targetType, double unitEmInPixels, double dimension){
			// The offset is converted only when nonzero, so a zero offset never triggers the
			// division checks. For example, 50% plus 10px at dimension 200 to Pixel gives 100 + 10
			// = 110.
			return getValue(val, type, targetType, unitEmInPixels, dimension) + (offset == 0 ? 0 : getValue(offset, offsetType, targetType, unitEmInPixels, dimension));
		}
	}
}
