/*
 * Drives the property editors the way a user would. Each test binds an editor, made by the factory
 * or directly, to one property of a test object, then clicks, drags or types through the
 * UserWindow helper. It then checks both the object's property and what the editor shows. Bind and
 * BindObject set what to edit, add the editor to the window, then set DataContext and refresh and
 * pump messages so layout exists before any click. Number, Enum and Display attributes on the test
 * classes choose the range, step, trackbar style, tabs and property pages the editors build.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.FilterLibrary;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CorePrimitives;
using TelveTix.CoreUI;
using TelveTix.WidgetLibrary;

namespace TelveTix.Tests
{
	/// <summary>
	/// Joins the WinForms collection, so these tests run one after another with the other tests in
	/// that collection.
	/// </summary>
	[Collection("WinForms")]
	public class EditorTests
	{
		/// <summary>
		/// Pointed carries a display name, which the enum editor shows instead of the member name.
		/// </summary>
		public enum Shape { Round, Square, [Display("Very pointy")] Pointed }

		public class Settings
		{
			public bool Flag { get; set; }
			/// <summary>
			/// The getter returns true whatever was set, because the setter discards the value.
			/// </summary>
			public bool Locked { get { return true; } set { } }
			/// <summary>
			/// Range 0 to 10, neutral 5, step 0.5 and display scale 1. The numeric tests below
			/// check the clamp at 10, the double-click reset to 5 and rounding 8.3 to 8.5.
			/// </summary>
			[Number(0, 10, 5, 0.5, 1.0)] public double Amount { get; set; }
			/// <summary>
			/// NumericEntry = false leaves the editor without a text entry.
			/// </summary>
			[Number(0, 10, 5, NumericEntry = false)] public double Slider { get; set; }
			[Number(0, 360, 0, 1, 1.0, NumberAttribute.NumericCategory.Hue)] public double Hue { get; set; }
			[Number(0, 1, 0, 0, 1.0, NumberAttribute.NumericCategory.Limit)] public double Limit { get; set; }
			[Number(-1, 1, 0, 0, 1.0, NumberAttribute.NumericCategory.Balance)] public double Balance { get; set; }
			/// <summary>
			/// Display scale 100, so a stored 0.5 shows as 50.
			/// </summary>
			[Number(0, 1, 0, 0, 100.0)] public double Percent { get; set; }
			/// <summary>
			/// A float property, bound below through the editor for double.
			/// </summary>
			[Number(0, 10, 5, 0.5, 1.0)] public float Ratio { get; set; }
			public Shape Outline { get; set; }
			[Enum(EnumAttribute.EnumCategory.PropertyTab)] public Shape Tabbed { get; set; }
			public string Name { get; set; }
			public int Count { get; set; }
			public int[] Numbers { get; set; }
			public string Colour { get; set; }
		}

		static Editor Bind(UserWindow w, Type type, string binding, object obj, double width)
		{
			Editor editor = Factory.CreateObjectEditor(type, true, Editor.UIStyle.Light);
			editor.Binding = binding;
			w.Add(editor, width, 20);
			// DataContext is set after Binding and after the editor is in the window. Refresh and
			// Pump then let it lay out and paint before any click.
			editor.DataContext = obj;
			w.Host.Refresh();
			UserWindow.Pump();
			return editor;
		}

		[Fact]
		public void BooleanEditorClickWritesBackAndShowsWhatTheSetterKept()
		{
			using (UserWindow w = new UserWindow(240, 80))
			{
				Settings s = new Settings();
				Editor flag = Bind(w, typeof(bool), "Flag", s, 160);
				Editor locked = Bind(w, typeof(bool), "Locked", s, 160);
				Assert.IsType<BooleanEditor>(flag);
				int changes = 0;
				flag.Changed += delegate { changes++; };

				// Each click lands 10% across and halfway down the check of its editor.
				w.Click(UserWindow.Part(UserWindow.Find(flag, "booleanEditor"), 0.1, 0.5));
				w.Click(UserWindow.Part(UserWindow.Find(locked, "booleanEditor"), 0.1, 0.5));

				Assert.True(s.Flag);
				// Only the Flag editor is subscribed, and its single click gives a single change.
				Assert.Equal(1, changes);
				// Locked's setter kept nothing, yet its check must still be enabled after the
				// click.
				Assert.True(((Check)UserWindow.Find(locked, "booleanEditor")).Enabled);
			}
		}

		[Fact]
		public void NumericEditorTrackbarAndEntryFollowNumberAttribute()
		{
			using (UserWindow w = new UserWindow(320, 60))
			{
				Settings s = new Settings();
				s.Amount = 2;
				Editor editor = Bind(w, typeof(double), "Amount", s, 280);
				Assert.IsType<NumericEditor>(editor);
				Trackbar trackbar = (Trackbar)UserWindow.Find(editor, "trackbar");
				TextEdit entry = (TextEdit)UserWindow.Find(editor, "textedit");
				// Position is the value's fraction of the range, so 2 in 0–10 gives 0.2. The entry
				// shows two decimals.
				Assert.Equal(0.2, trackbar.Position, 6);
				Assert.Equal("2.00", entry.Text);

				// range and quantum: 83% of the track is 8.3, stepped to 8.5
				w.Click(UserWindow.Part(UserWindow.Find(trackbar, "track"), 0.83, 0.5));
				Assert.Equal(8.5, s.Amount, 6);
				Assert.Equal("8.50", entry.Text);

				w.Click(UserWindow.Part(entry, 0.5, 0.5));
				UserWindow.Type("3.5", Keys.Return);
				Assert.Equal(3.5, s.Amount, 6);
				// Typing 3.5 moves the trackbar to 3.5 / 10 = 0.35.
				Assert.Equal(0.35, trackbar.Position, 6);

				// neutral
				w.DoubleClick(UserWindow.Part(UserWindow.Find(trackbar, "thumb"), 0.5, 0.5));
				Assert.Equal(5, s.Amount, 6);
				Assert.Equal("5.00", entry.Text);

				// the number set at the end of a thumb drag is drawn without any other repaint
				int redraws = 0;
				Point grab = UserWindow.Part(UserWindow.Find(trackbar, "thumb"), 0.5, 0.5);
				Point to = new Point(grab.X + 50, grab.Y);
				w.Move(grab);
				w.Press(grab, 1);
				UserWindow.Mouse(w.Control, "OnMouseMove", MouseButtons.Left, 0, to);
				UserWindow.Pump();
				// Subscribed only after the move is pumped, so only invalidations caused by the
				// release are counted. The release must both change the text and repaint.
				w.Control.Invalidated += delegate { redraws++; };
				w.Release(to);
				Assert.NotEqual("5.00", entry.Text);
				Assert.NotEqual(0, redraws);
			}
		}

		/// <summary>
		/// Typed text above 10 clamps to 10 and below 0 to 0. Text that is not a number leaves 2
		/// and restores its display. For Percent, 50 is divided by the scale 100 and stored as 0.5.
		/// </summary>
		[Theory]
		[InlineData("Amount", "42", 10.0, "10.00")]
		[InlineData("Amount", "-3", 0.0, "0.00")]
		[InlineData("Amount", "abc", 2.0, "2.00")]
		[InlineData("Percent", "50", 0.5, "50")]	// in range on a scaled number: the typed text stays
		public void NumericEditorEntryClampsToRangeAndRestoresOnBadText(string binding, string typed, double value, string shown)
		{
			using (UserWindow w = new UserWindow(320, 60))
			{
				Settings s = new Settings();
				s.Amount = 2;
				Editor editor = Bind(w, typeof(double), binding, s, 280);
				TextEdit entry = (TextEdit)UserWindow.Find(editor, "textedit");

				w.Click(UserWindow.Part(entry, 0.5, 0.5));
				UserWindow.Type(typed, Keys.Return);

				Assert.Equal(value, (double)typeof(Settings).GetProperty(binding).GetValue(s, null), 6);
				Assert.Equal(shown, entry.Text);
			}
		}

		[Fact]
		public void NumericEditorEditsASingleProperty()
		{
			using (UserWindow w = new UserWindow(320, 60))
			{
				Settings s = new Settings();
				s.Ratio = 2;
				// Bound as double although Ratio is float. The write must still store 8.5f, and
				// bad text restores 8.50.
				Editor editor = Bind(w, typeof(double), "Ratio", s, 280);
				TextEdit entry = (TextEdit)UserWindow.Find(editor, "textedit");
				Assert.Equal("2.00", entry.Text);

				w.Click(UserWindow.Part(UserWindow.Find(editor, "trackbar", "track"), 0.83, 0.5));
				Assert.Equal(8.5f, s.Ratio);

				w.Click(UserWindow.Part(entry, 0.5, 0.5));
				UserWindow.Type("abc", Keys.Return);
				Assert.Equal("8.50", entry.Text);
			}
		}

		[Fact]
		public void NumericEditorBoundAnewToAPropertyWithoutNumberAttributeDropsTheOldRange()
		{
			using (UserWindow w = new UserWindow(320, 60))
			{
				Editor editor = Bind(w, typeof(double), "Hue", new Settings(), 280);
				Paged paged = new Paged();
				paged.Width = 0.5;
				// Width has no Number attribute, so rebinding must drop Hue's range, style and
				// text entry. The value 0.5 then sits at position 0.5 on a plain FillLeft track.
				editor.Binding = "Width";
				editor.DataContext = paged;

				Trackbar trackbar = (Trackbar)UserWindow.Find(editor, "trackbar");
				Assert.Equal(0.5, trackbar.Position, 6);
				Assert.Equal(Trackbar.TrackbarStyle.FillLeft, trackbar.ExtendedStyle);
				Assert.Null(UserWindow.Find(editor, "textedit"));
			}
		}

		[Theory]
		[InlineData("Slider", Trackbar.TrackbarStyle.FillLeft)]
		[InlineData("Hue", Trackbar.TrackbarStyle.Hue)]
		[InlineData("Limit", Trackbar.TrackbarStyle.FillRight)]
		[InlineData("Balance", Trackbar.TrackbarStyle.Balance)]
		public void NumericEditorStyleFromNumberCategoryAndNoEntryUnlessAsked(string binding, Trackbar.TrackbarStyle style)
		{
			using (UserWindow w = new UserWindow(320, 60))
			{
				Editor editor = Bind(w, typeof(double), binding, new Settings(), 280);
				// Each NumericCategory picks a trackbar style, and with no category the style is
				// FillLeft. Only Slider, whose NumericEntry is off, lacks a text entry.
				Assert.Equal(style, ((Trackbar)UserWindow.Find(editor, "trackbar")).ExtendedStyle);
				Assert.Equal(binding != "Slider", UserWindow.Find(editor, "textedit") != null);
			}
		}

		[Fact]
		public void EnumEditorComboWritesChosenFriendlyNameBack()
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Settings s = new Settings();
				Editor editor = Bind(w, typeof(Shape), "Outline", s, 160);
				Combo combo = (Combo)UserWindow.Find(editor, "combo");
				Assert.Equal("Round", combo.Selected);

				w.Click(UserWindow.Part(combo, 0.5, 0.5));
				// Picks the third item, Pointed, which the combo then shows by its display name.
				UserWindow.Choose(2);

				Assert.Equal(Shape.Pointed, s.Outline);
				Assert.Equal("Very pointy", combo.Selected);
			}
		}

		[Fact]
		public void EnumEditorPropertyTabShowsTabs()
		{
			using (UserWindow w = new UserWindow(320, 60))
			{
				Settings s = new Settings();
				Editor editor = Bind(w, typeof(Shape), "Tabbed", s, 280);
				Tabs tabs = (Tabs)UserWindow.Find(editor, "tabs");

				// check_1 is the second tab, Square.
				w.Click(UserWindow.Part(UserWindow.Find(tabs, "check_1"), 0.5, 0.5));

				Assert.Equal(Shape.Square, s.Tabbed);
				Assert.Equal("Square", tabs.Selected);
			}
		}

		/// <summary>
		/// The int case shows that typed text is converted to the property's type, so "42" is
		/// stored as the number 42.
		/// </summary>
		[Theory]
		[InlineData(typeof(string), "Name", "world", "world")]
		[InlineData(typeof(int), "Count", "42", 42)]
		public void StringEditorWritesTypedTextThroughTheTypeConverter(Type type, string binding, string typed, object expected)
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Settings s = new Settings();
				Editor editor = Bind(w, type, binding, s, 160);
				Assert.IsType<StringEditor>(editor);

				w.Click(UserWindow.Part(UserWindow.Find(editor, "stringeditor"), 0.5, 0.5));
				UserWindow.Type(typed, Keys.Return);

				Assert.Equal(expected, typeof(Settings).GetProperty(binding).GetValue(s, null));
			}
		}

		[Fact]
		public void StringEditorIsReadProtectedWithoutConverterFromString()
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Settings s = new Settings();
				s.Numbers = new int[] { 1, 2 };
				Editor editor = Bind(w, typeof(int[]), "Numbers", s, 160);

				w.Click(UserWindow.Part(UserWindow.Find(editor, "stringeditor"), 0.5, 0.5));

				// An int array has no conversion from text, so the editor is read protected and a
				// click opens no edit form.
				Assert.True(editor.ReadProtect);
				Assert.Null(UserWindow.OpenForm<EditForm>());
			}
		}

		/// <summary>
		/// The null case starts with no current item, and choosing must still write the value.
		/// </summary>
		[Theory]
		[InlineData("red")]
		[InlineData(null)]
		public void StringListEditorComboWritesChosenItem(string colour)
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Settings s = new Settings();
				s.Colour = colour;
				StringListEditor editor = new StringListEditor(Editor.UIStyle.Light);
				editor.AddListItem("red");
				editor.AddListItem("green");
				editor.AddListItem("blue");
				editor.Binding = "Colour";
				w.Add(editor, 160, 20);
				editor.DataContext = s;
				w.Host.Refresh();
				UserWindow.Pump();

				w.Click(UserWindow.Part(UserWindow.Find(editor, "combo"), 0.5, 0.5));
				// Index 1 in the order the items were added is green.
				UserWindow.Choose(1);

				Assert.Equal("green", s.Colour);
			}
		}

		/// <summary>
		/// Width, Height and Linked go on a Size page, and Title and Trace on a Text page, each in
		/// Display order. Category "*" puts Shown on every page. Hidden has no Display attribute
		/// and never gets a label.
		/// </summary>
		public class Paged
		{
			double width, height;
			bool linked;

			[Display("Width", 0, Category = "Size")] public double Width { get { return width; } set { width = value; } }
			[Display("Height", 1, Category = "Size")] public double Height { get { return height; } set { height = value; } }
			/// <summary>
			/// Turning Linked on also copies width into height, so a write here changes another
			/// property.
			/// </summary>
			[Display("Linked", 2, Category = "Size"), PeerModifier]
			public bool Linked { get { return linked; } set { linked = value; if (value) height = width; } }
			[Display("Title", 0, Category = "Text")] public string Title { get; set; }
			/// <summary>
			/// Tagged Debug, so a Debug mask hides it from its page.
			/// </summary>
			[Display("Trace", 1, Category = "Text", Tags = "Debug")] public bool Trace { get; set; }
			[Display("Shown", 5, Category = "*")] public bool Shown { get; set; }
			public int Hidden { get; set; }
		}

		public class Loose
		{
			[Display("Shown", 0, Category = "*")] public bool Shown { get; set; }
		}

		/// <summary>
		/// Collects label texts in child order from the editor's client node, taking only text
		/// edits whose ids begin with label_.
		/// </summary>
		static List<string> Labels(Editor editor)
		{
			List<string> labels = new List<string>();
			foreach (Node n in editor.FindChildById("client").Children)
			{
				if (n is TextEdit && n.Id.StartsWith("label_"))
					labels.Add(((TextEdit)n).Text);
			}
			return labels;
		}

		static MetaObjectEditor BindObject(UserWindow w, object obj, string mask)
		{
			MetaObjectEditor editor = (MetaObjectEditor)Factory.CreateObjectEditor(obj.GetType(), true, Editor.UIStyle.Light);
			editor.ParameterMaskTags.TagString = mask;
			w.Add(editor, 360, 20);
			editor.DataContext = obj;
			w.Host.Refresh();
			UserWindow.Pump();
			return editor;
		}

		[Theory]
		[InlineData("", "Title,Trace,Shown")]
		[InlineData("Debug", "Title,Shown")]
		public void MetaObjectEditorLabelsDisplayPropertiesInPagesAndHidesMaskedTags(string mask, string textPage)
		{
			using (UserWindow w = new UserWindow(400, 300))
			{
				MetaObjectEditor editor = BindObject(w, new Paged(), mask);
				// The Size page comes first: its three properties in Display order, then the
				// catch-all Shown. Editor ids number the rows from 0.
				Assert.Equal("Width,Height,Linked,Shown", string.Join(",", Labels(editor)));
				Assert.IsType<NumericEditor>(UserWindow.Find(editor, "editor_0"));
				Assert.IsType<BooleanEditor>(UserWindow.Find(editor, "editor_2"));

				Tabs pages = (Tabs)UserWindow.Find(editor, "page_selector", "tabs");
				Assert.Equal("Size", pages.Selected);
				// check_1 selects the second page, Text.
				w.Click(UserWindow.Part(UserWindow.Find(pages, "check_1"), 0.5, 0.5));

				Assert.Equal("Text", editor.ActivePropertyPage);
				Assert.Equal(textPage, string.Join(",", Labels(editor)));
				Assert.IsType<StringEditor>(UserWindow.Find(editor, "editor_0"));
			}
		}

		[Fact]
		public void MetaObjectEditorGivenAnObjectOfCatchAllPropertiesShowsThemWithoutPages()
		{
			using (UserWindow w = new UserWindow(400, 300))
			{
				MetaObjectEditor editor = BindObject(w, new Paged(), string.Empty);
				// Rebinding to a type with only catch-all properties removes the page selector
				// entirely.
				editor.DataContext = new Loose();

				Assert.Equal("Shown", string.Join(",", Labels(editor)));
				Assert.Null(editor.FindChildById("page_selector"));
			}
		}

		[Fact]
		public void MetaObjectEditorWritesChangesBackAndReportsPeerModifiers()
		{
			using (UserWindow w = new UserWindow(400, 300))
			{
				Paged obj = new Paged();
				MetaObjectEditor editor = BindObject(w, obj, string.Empty);
				List<bool> peers = new List<bool>();
				editor.Changed += delegate(Node ed, bool peer) { peers.Add(peer); };

				// Clicking the middle of Width's track sets 0.5, and clicking Linked copies that
				// to Height.
				w.Click(UserWindow.Part(UserWindow.Find(editor, "editor_0", "trackbar", "track"), 0.5, 0.5));
				w.Click(UserWindow.Part(UserWindow.Find(editor, "editor_2", "booleanEditor"), 0.1, 0.5));

				Assert.Equal(0.5, obj.Width, 2);
				Assert.True(obj.Linked);
				Assert.Equal(obj.Width, obj.Height);
				// Changed reports peer as false for Width and true for the PeerModifier Linked.
				Assert.Equal(new bool[] { false, true }, peers.ToArray());
			}
		}

		[Fact]
		public void MetaObjectEditorShowsAGlowColourAndTakesATypedOne()
		{
			using (UserWindow w = new UserWindow(400, 300))
			{
				Glow glow = new Glow();
				MetaObjectEditor editor = BindObject(w, glow, string.Empty);
				TextEdit entry = (TextEdit)UserWindow.Find(editor, "editor_1", "stringeditor");
				Assert.Equal("#FFFCFF13", entry.Text);

				w.Click(UserWindow.Part(entry, 0.5, 0.5));
				// Hex text is read with alpha first, as the FromArgb(128, 0, 0, 255) check below
				// shows.
				UserWindow.Type("#800000FF", Keys.Return);

				Assert.Equal(Color.FromArgb(128, 0, 0, 255), glow.Color.Color);
			}
		}

		[Fact]
		public void MetaObjectEditorInSystemStyleIsADialogTitledWithItsObject()
		{
			using (UserWindow w = new UserWindow(400, 300))
			{
				Paged obj = new Paged();
				// Built directly rather than through BindObject, with no refresh or pump. Setting
				// DataContext alone must fill in the labels and the title.
				MetaObjectEditor editor = w.Add(new MetaObjectEditor(Editor.UIStyle.System, typeof(Paged)), 360, 20);
				editor.DataContext = obj;

				// In System style the title is the object's ToString, echoed in the titleEcho text
				// node.
				Assert.Equal(obj.ToString(), editor.Title);
				Assert.Equal(editor.Title, ((TextNode)editor.FindChildById("titleEcho")).Text);
				Assert.Equal("Width,Height,Linked,Shown", string.Join(",", Labels(editor)));
			}
		}
	}
}
