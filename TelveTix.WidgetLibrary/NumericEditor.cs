/*
 * Edits a double or float property of the active data context, named by Binding, with a trackbar
 * and, when the property's NumberAttribute asks for numeric entry, a right-aligned text box. The
 * trackbar works in 0..1, and ScaledValue and NormalizedValue convert to and from the attribute's
 * Min..Max. OnDataContextChange builds the controls when the type changes and only re-reads the
 * value otherwise. Edits from either control go through SetValue, which writes the property and
 * then uses SynchronizeDisplay to show what the property actually kept.
 */
using System;
using System.Reflection;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;

using TelveTix.CorePrimitives;
using TelveTix.CoreUI;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.WidgetLibrary;

namespace TelveTix.WidgetLibrary
{
	public class NumericEditor : Editor
	{
		/// <summary>
		/// The property's first NumberAttribute, or null, in which case values pass through
		/// unscaled.
		/// </summary>
		private NumberAttribute attrib;
		
		public NumericEditor (UIStyle uistyle)
		{
			this.VisualStyle = uistyle;
			
			this.LazyNotifyChanged += new LazyNotifyChangeHandler (NumericEditor_LazyNotifyChanged);
		}

		public override bool IsSupportedType(Type type)
		{
			return (type == typeof(System.Double) ||
				type == typeof(System.Single));
		}

		private double ScaledValue (double val)
		{
			if (attrib != null) {
				// Maps 0..1 to Min..Max; with Min -100 and Max 100, 0.75 becomes 50, and
				// NormalizedValue maps 50 back to 0.75.
				val = attrib.Min + ((attrib.Max - attrib.Min) * val);
				return val;
			}
			return val;
		}

		private double NormalizedValue (double val)
		{
			if (attrib != null) {
				val = (val - attrib.Min) / (attrib.Max - attrib.Min);
				return val;
			}
			return val;
		}

		public override void OnDataContextChange (bool typechange)
		{
			object dataContext = this.ActiveDataContext;
			
			if (dataContext != null && this.Binding != System.String.Empty) {
				PropertyInfo property = DataBinding.PropertyInfo (dataContext, this.Binding);

				Trackbar trackbar = null;
				TextEdit textedit = null;
	
				// A type change drops the old children and reads the attribute again; otherwise
				// the existing controls are found by their ids.
				if (typechange) {
					this.Remove("trackbar");
					this.Remove("textedit");
				
					attrib = null;
					NumberAttribute[] attributes = (NumberAttribute[]) property.GetCustomAttributes (typeof(NumberAttribute), true);
					if (attributes != null && attributes.Length > 0) {
						attrib = attributes[0];
					}
					
					trackbar = new Trackbar();
					trackbar.Visible = true;
				
					// The Generic category keeps the default trackbar style, and so does a null
					// attribute.
					bool numericEntry = false;
					if (attrib != null) {
						switch (attrib.Category) {
							case NumberAttribute.NumericCategory.Generic: {
								break;
							}
							
							case NumberAttribute.NumericCategory.Hue: {
								trackbar.ExtendedStyle = Trackbar.TrackbarStyle.Hue;
								break;
							}
							
							case NumberAttribute.NumericCategory.Limit: {
								trackbar.ExtendedStyle = Trackbar.TrackbarStyle.FillRight;
								break;
							}

							case NumberAttribute.NumericCategory.Balance: {
								trackbar.ExtendedStyle = Trackbar.TrackbarStyle.Balance;
								break;
							}
						}
						
						numericEntry = attrib.NumericEntry;
					}

					trackbar.Id = "trackbar";
					trackbar.Changed += new Trackbar.ChangeHandler(trackbar_Changed);

					// With numeric entry, the text box is 4 em wide and inlined, and the trackbar
					// fills the rest: 100% minus 5.5 em, with a right margin of 1.5 em between the
					// two.
					double textWidth = 1.5;

					if (numericEntry) {
						textedit = new TextEdit();
						textedit.TextChanged += new TextEdit.ChangeHandler(tedit_TextChanged);
						textedit.Id = "textedit";
						textedit.Visible = true;

						textedit.HorizontalAlignment = System.Drawing.StringAlignment.Far;

						LayoutRectangle content = new LayoutRectangle(LayoutRectangle.Preset.Full);
						LayoutRectangle contentText = new LayoutRectangle (LayoutRectangle.Preset.Full);
						
						double cushion = 4;
						
						contentText.Width = new LayoutValue (cushion, LayoutValue.UnitType.Em);
						
						content.Width = new LayoutValue (1.0, LayoutValue.UnitType.Percent, -(cushion + textWidth), LayoutValue.UnitType.Em);
						
						textedit.Box.ContentRectangle = contentText;
						textedit.Box.Inlined = true;
						trackbar.Box.ContentRectangle = content;
						trackbar.Box.Margin = new LayoutFrame(0.0, textWidth, 0.0, 0.0, LayoutValue.UnitType.Em);
						
						this.Add (trackbar);					
						this.Add (textedit);
		
						this.Box.Min = new LayoutSize(12, 1, LayoutValue.UnitType.Em);
					}
					else {
						trackbar.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Full);
						this.Add (trackbar);			
						this.Box.Min = new LayoutSize(12, 1, LayoutValue.UnitType.Em);
					}
				}
				else {				
					textedit = (TextEdit) 
						this.FindChildById("textedit");
					
					trackbar = (Trackbar) 
						this.FindChildById("trackbar");
				}

				trackbar.LiveNotify = !this.LazyNotification;
				
				if (attrib != null) {
					// The step is given as a share of the range; a quantum of 5 over Min 0 and Max
					// 200 becomes 0.025.
					trackbar.Quantum = attrib.Quantum / (attrib.Max - attrib.Min);
					// Neutral is clamped into Min..Max before it is normalized.
					trackbar.Neutral = NormalizedValue(Macro.bound(attrib.Neutral, attrib.Min, attrib.Max));
				}

				this.SynchronizeDisplay (System.Convert.ToDouble (property.GetValue (dataContext, null)), null);
			}	
		}
		
		private object CastedObject (double val, PropertyInfo property)
		{
			String type = property.PropertyType.FullName;

			if (type == typeof(System.Int32).FullName)
				return(val);
			else if (type == typeof(System.Double).FullName)
				return(val);
			else if (type == typeof(System.Single).FullName)
				return((float) val);
			else
				throw new Exception ("unsupported type");
		}

		private void SynchronizeDisplay (double val, Object sender)
		{
			Trackbar trackbar = (Trackbar) this.FindChildById("trackbar");
			// The control that caused the change is skipped so its own value is not written back
			// over it while it is being used.
			if (trackbar != null && sender != trackbar)
				trackbar.Position = NormalizedValue(val);

			TextEdit textedit = (TextEdit) this.FindChildById("textedit");
			if (textedit != null && textedit != sender) {
				// The text shows the value times DisplayScaler with DecimalDigits decimals; with a
				// scaler of 100 and 2 digits, 0.5 shows as "50.00".
				double v = val * attrib.DisplayScaler;
				string format = "f" + attrib.DecimalDigits.ToString();
				textedit.Text = v.ToString(format);
			}
		}
		
		private void SetValue (double val, Object sender)
		{
			object dataContext = this.ActiveDataContext;
			object ret = null;
			Boolean redraw = false;
			
			if (dataContext != null && this.Binding != System.String.Empty) {			
				PropertyInfo property = DataBinding.PropertyInfo (dataContext, this.Binding);

				// The property is written in its own type, and the value returned from the write
				// is read back as a double.
				ret = System.Convert.ChangeType (DataBinding.SetProperty (dataContext, this.Binding, CastedObject (val, property), out redraw), typeof(double));
			}

			// If the stored value differs from the request, for example because the setter clamped
			// it, every control is refreshed, including the sender.
			if (Macro.IsWithinEpsilon((double) ret, val, 0.000001))
				SynchronizeDisplay ((double) ret, sender);
			else
				SynchronizeDisplay ((double) ret, null);

			this.NotifyChange (redraw);
		}

		private void NumericEditor_LazyNotifyChanged()
		{
			Trackbar trackbar = (Trackbar) this.FindChildById("trackbar");
			if (trackbar != null)
				trackbar.LiveNotify = !this.LazyNotification;
		}
		
		private void trackbar_Changed (Trackbar trackbar)
		{
			SetValue (ScaledValue(trackbar.Position), trackbar);
		}

		private double ParseValue (String text)
		{
			// The parsed number is rounded to DecimalDigits by formatting and parsing it again.
			double val = Double.Parse(text);

			string format = "f" + attrib.DecimalDigits.ToString();
			return Double.Parse(val.ToString(format));
		}

		private void tedit_TextChanged (TextEdit tedit)
		{		
			try {
				double val = ParseValue (tedit.Text);
				double clamp = val;

				if (attrib != null) {
					val /= attrib.DisplayScaler;
					clamp = Macro.bound(val, attrib.Min, attrib.Max);
				}
				else {
					clamp = Macro.bound(val, 0.0, 1.0);
				}

				// With a scaler of 100 and limits 0..1, typing "150" clamps to 1 and rewrites the
				// text. Typing "50" gives 0.5, which matches the text, so the text box keeps what
				// was typed.
				if ((clamp * attrib.DisplayScaler).ToString() != tedit.Text)
					SetValue (clamp, null);
				else
					SetValue (val, tedit);
			}
			catch (Exception ex) {
				// parse exception
				ex.ToString();
				// Text that can't be parsed is replaced with the property's current value.
				SynchronizeDisplay (System.Convert.ToDouble (DataBinding.GetProperty (this.ActiveDataContext, this.Binding)), null);
			}
		}		
	}
}
