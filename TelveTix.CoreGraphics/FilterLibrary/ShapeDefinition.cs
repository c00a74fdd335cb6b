/*
 * Builds parametric shapes as node trees laid out in the unit square and publishes the current
 * tree through BaseNode. Create maps each Shape value to a subclass. Setting BaseNode or Style
 * raises BaseNodeChanged, so a listener can swap in the new node. Most subclasses rebuild a fresh
 * node whenever a parameter setter runs. Heart, star, caption-bubble and SVG shapes copy the
 * previous node's Style onto the rebuilt node, so style edits survive regeneration.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Runtime.CompilerServices;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.NodeLibrary;


namespace TelveTix.CoreGraphics.FilterLibrary
{
  /// <summary>
  /// These XmlInclude attributes let XmlSerializer read and write a ShapeDefinition-typed member
  /// that holds any of these seven subclasses.
  /// </summary>
  [System.Xml.Serialization.XmlInclude(typeof(SvgShape))]
  [System.Xml.Serialization.XmlInclude(typeof(RectangleShape))]
  [System.Xml.Serialization.XmlInclude(typeof(HeartShape))]
  [System.Xml.Serialization.XmlInclude(typeof(EllipseShape))]
  [System.Xml.Serialization.XmlInclude(typeof(CaptionBubbleShape))]
  [System.Xml.Serialization.XmlInclude(typeof(TextShape))]
  [System.Xml.Serialization.XmlInclude(typeof(StarShape))]
  public class ShapeDefinition
  {
    /// <summary>
    /// Create maps each member to one subclass; a member with no case there makes Create throw
    /// NotImplementedException.
    /// </summary>
    public enum Shape
    {
      Ellipse,
      Rectangle,
      Heart,
      Star,
      CaptionBubble,
      Text,
      Svg,
    };
    /// <summary>
    /// This stays null until a subclass constructor assigns BaseNode, and the Style property reads
    /// and writes through it, so Style needs a node first.
    /// </summary>
    private ShapeNode shapeNode;

    public delegate void NodeChangeHandler();
    private NodeChangeHandler baseNodeChanged;
    /// <summary>
    /// With MethodImplOptions.Synchronized, the runtime locks the instance while a handler is added
    /// or removed.
    /// </summary>
    public event NodeChangeHandler BaseNodeChanged
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { baseNodeChanged += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { baseNodeChanged -= value; }
    }
    public ShapeNode BaseNode
    {
      get { return shapeNode; }
      // The event fires after every assignment, even if the same node is assigned again; handlers
      // read BaseNode to pick up the new node.
      set
      {
        shapeNode = value;
        if (baseNodeChanged != null) baseNodeChanged();
      }
    }

    [Display]
    public ShapeNodeStyle Style 
    {
      get { return shapeNode.Style; }
      // The style is written into the current node in place, and the event is raised so listeners
      // refresh their copy.
      set
      {
        shapeNode.Style = value;
        if (baseNodeChanged != null) baseNodeChanged();
      }
    }

    /// <summary>
    /// Create returns a freshly built subclass whose constructor has already assigned BaseNode. An
    /// enum value with no case throws NotImplementedException naming that value.
    /// </summary>
    public static ShapeDefinition Create( ShapeDefinition.Shape shape )
    {
      switch (shape)
      {
        case Shape.Ellipse: return new EllipseShape();
        case Shape.Heart : return new HeartShape();
        case Shape.Star : return new StarShape();
        case Shape.Rectangle: return new RectangleShape();
        case Shape.Svg: return new SvgShape();
        case Shape.Text: return new TextShape();
        case Shape.CaptionBubble: return new CaptionBubbleShape();
        default: throw new NotImplementedException(shape.ToString());
      }
    }
  };

  public class RectangleShape : ShapeDefinition
  {
    double cornerRadius = 0;
    [Number(0, 0.5, 0, 0, 100), Display("Corner radius")]
    public double CornerRadius
    {
      get { return cornerRadius; }
      set
      {
        cornerRadius = value;
        // The radius is a fraction of the shorter side. With the default 0.5×0.5 rectangle and
        // CornerRadius 0.5, min gives 0.5, so XRadius and YRadius are both 0.25.
        var rectangle = BaseNode as RectangleNode;
        if (rectangle != null)
        {
          float radius = Macro.min(rectangle.RectangleF.Width, rectangle.RectangleF.Height);
          rectangle.XRadius = radius * (float)cornerRadius;
          rectangle.YRadius = radius * (float)cornerRadius;
        }
      }
    }

    /// <summary>
    /// BaseNode is assigned before CornerRadius is reapplied, so the setter finds the RectangleNode
    /// and sets its radii.
    /// </summary>
    public RectangleShape()
    {
      var node = new RectangleNode();
      node.RectangleF = new RectangleF(0.25f, 0.25f, 0.5f, 0.5f);
      node.ProportionalResizing = true;
      node.Style = new ShapeNodeStyle(
        Color.FromArgb(128, 64, 64, 128),
        Color.FromArgb(128, 0, 0, 0),
        0.013888889f);
      BaseNode = node;
      CornerRadius = cornerRadius;
    }
  }


  public class HeartShape : ShapeDefinition
  {
    double roundness = 0.4;
    [Display("Roundness"), Number(0, 1, 0.4, 0, 100)]
    public double Roundness
    {
      get { return roundness; }
      set
      {
        // Load runs before the field is stored, so if Load throws, roundness keeps its old value.
        // The one value drives both the top and bottom handles.
        Load(value, value);
        roundness = value;
      }
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in the SVG path text, whatever the
    /// current locale is.
    /// </summary>
    string PointString(PointF pt)
    {
      return " " + pt.X.ToString(CultureInfo.InvariantCulture) + "," + pt.Y.ToString(CultureInfo.InvariantCulture) + " ";
    }

    /// <summary>
    /// Load draws the heart on a 64-unit grid as four cubic Béziers: start → lowerCenter → middle →
    /// middleLeft → start. With roundness 0.4, bottomHandleLift is 6.4 and topHandleLift is 3.2, so
    /// lowerPausePointLeft is (32+6.4, 62−14) = (38.4, 48).
    /// </summary>
    void Load( double topBias, double bottomBias )
    {
      PathNode node = new PathNode();
      float bottomHandleLift = (float)(bottomBias * 16);
      float topHandleLift = (float)(topBias * 8);
      PointF start = new PointF(32, 62);
      PointF lowerControlLeft = new PointF(0 + bottomHandleLift, -14);
      PointF lowerCenter = new PointF(57, 7);
      PointF lowerControlRight = new PointF(18, 18);
      PointF lowerControlBottom = new PointF(-12, -12);
      PointF middle = new PointF(32, 12);
      PointF upperControl = new PointF(0, -topHandleLift);
      PointF lowerPausePointLeft = new PointF(start.X + lowerControlLeft.X, start.Y + lowerControlLeft.Y);
      PointF lowerPausePointRight = new PointF(lowerCenter.X + lowerControlRight.X, lowerCenter.Y + lowerControlRight.Y);
      PointF lowerPausePointBottom = new PointF(lowerCenter.X + lowerControlBottom.X, lowerCenter.Y + lowerControlBottom.Y);
      PointF upperPausePointLeft = new PointF(middle.X + upperControl.X, middle.Y + upperControl.Y);
      PointF upperPausePointRight = new PointF(middle.X - upperControl.X, middle.Y + upperControl.Y);
      // This point mirrors lowerCenter about middle.X: 32 − (57 − 32) = 7, at y = 7. The left-hand
      // control points are likewise mirrored from the right-hand offsets.
      PointF middleLeft = new PointF(middle.X - (lowerCenter.X - middle.X), lowerCenter.Y);
      PointF upperPausePointBottom = new PointF(middleLeft.X - lowerControlBottom.X, middleLeft.Y + lowerControlBottom.Y);
      PointF upperPausePointLeft2 = new PointF(middleLeft.X - lowerControlRight.X, middleLeft.Y + lowerControlRight.Y);
      PointF upperPausePointRight2 = new PointF(start.X - lowerControlLeft.X, start.Y + lowerControlLeft.Y);
      node.SVGFormattedPath = "M "
        + PointString(start) + "C "
        + PointString(lowerPausePointLeft) + PointString(lowerPausePointRight) + PointString(lowerCenter) + "C "
        + PointString(lowerPausePointBottom) + PointString(upperPausePointLeft) + PointString(middle) + "C "
        + PointString(upperPausePointRight) + PointString(upperPausePointBottom) + PointString(middleLeft) + "C "
        + PointString(upperPausePointLeft2) + PointString(upperPausePointRight2) + PointString(start) + "z ";
      node.Transform.Reset();
      // The scale maps the 64-unit grid onto the unit square used by the other shapes.
      node.Transform.Scale(1.0f / 64, 1.0f / 64);
      // Once a node exists, its style carries over; only the first Load, made from the
      // constructor, falls back to this default.
      if (BaseNode != null)
      {
        node.Style = BaseNode.Style;
      }
      else
      {
        node.Style = new ShapeNodeStyle(
          Color.FromArgb(128, 128, 64, 64),
          Color.FromArgb(160, 255, 128, 128),
          1 / 1.125f);
      }

      BaseNode = node;
    }
    public HeartShape()
    {
      // Load runs from the constructor with BaseNode still null, so the default heart style is
      // applied.
      Load(Roundness, Roundness);
    }
  };

  public class StarShape : ShapeDefinition
  {
    double variance = 0.0;
    int randSeed;
    bool polygonMode = false;
    double points = 5;
    [Number(2, 20, 5, 1, 1, DecimalDigits=0), Display("Points")]
    public double Points
    {
      get { return points; }
      set
      {
        // The value is rounded half-up before use; for example, 4.6 gives 5 points. Load runs
        // before points is stored, so it is given the new count explicitly.
        Load( (int)(value+0.5), innerRadius, polygonMode );
        points = value;
      }
    }

    double innerRadius = 0.38;
    [Number(0.1, 1, 0.38, 0, 1), Display("Inner Radius")]
    public double InnerRadius
    {
      get { return innerRadius; }
      set
      {
        Load((int)(points + 0.5), value, polygonMode);
        innerRadius = value;
      }
    }

    public double Variance
    {
      get { return variance; }
      // Unlike Points and InnerRadius, the field is stored before Load runs, because Load reads
      // variance and randSeed from the fields rather than from parameters.
      set { variance = value; Load((int)(points + 0.5), innerRadius, polygonMode); }
    }
    public int RandSeed
    {
      get { return randSeed; }
      set { randSeed = value; Load((int)(points + 0.5), innerRadius, polygonMode); }
    }

    public bool PolygonMode
    {
      get { return polygonMode; }
      set { Load((int)(points + 0.5), innerRadius, value); polygonMode = value; }
    }


    string PointString(PointF pt, PointF offset)
    {
      float x = pt.X + offset.X, y = pt.Y + offset.Y;
      return " " + x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture) + " ";
    }

    /// <summary>
    /// Load places an outer point at radius 0.499 straight up and an inner point at innerRadius
    /// times that. It then emits points − 1 further outer/inner pairs, each rotated by a further
    /// 360/points degrees, and offsets everything by 0.5 to centre it in the unit square.
    /// </summary>
    void Load( int points, double innerRadius, bool polygonMode )
    {
      var pathNode = new PathNode();
      PointF outerPoint = new PointF(0, -0.499f);
      PointF innerPoint = new PointF(0, -0.499f * (float)innerRadius);
      PointF offset = new PointF(0.5f, 0.5f);
      Matrix2D rotate = new Matrix2D();
      // The inner point sits half a step between two outer points: 36° for 5 points, 90° for 2.
      rotate.Rotate(180f / points);
      innerPoint = rotate.TransformPoint(innerPoint);
      // In polygon mode only "M outer" is written. The later coordinate pairs have no command
      // letter, which SVG treats as implicit line-to after M or L.
      StringBuilder sb = new StringBuilder("M " + PointString(outerPoint, offset) + (polygonMode ? String.Empty : ("L " + PointString(innerPoint, offset))));
      // Seeding with randSeed makes the same seed and variance reproduce the same star on every
      // Load.
      Random r = new Random(randSeed);
      for (int n = 0; n < points - 1; n++)
      {
        Matrix2D matrix = new Matrix2D();
        matrix.Rotate( (n + 1) * 360f / points);

        PointF fudgedOuterPoint;
        // p lies in [−1, 1), so each outer point after the first has its radius scaled by 1 ± up
        // to variance. The first outer point is never varied.
        if (variance > 0)
        {
          double p = (r.NextDouble() - 0.5) * 2;
          double fudgeAmount = variance * p * outerPoint.Y;
          fudgedOuterPoint = new PointF(0, (float)(outerPoint.Y + fudgeAmount));
        }
        else
          fudgedOuterPoint = outerPoint;

        PointF transformedInnerPoint = matrix.TransformPoint(innerPoint);
        fudgedOuterPoint = matrix.TransformPoint(fudgedOuterPoint);
        sb.Append(PointString(fudgedOuterPoint, offset));
        sb.Append(polygonMode ? String.Empty : PointString(transformedInnerPoint, offset));
      }

      sb.Append("z ");
      pathNode.SVGFormattedPath = sb.ToString();

      // The previous node's style carries over; otherwise the default style is used.
      if (BaseNode != null)
        pathNode.Style = BaseNode.Style;
      else
        pathNode.Style = new ShapeNodeStyle(
          Color.FromArgb(128, 64, 64, 128),
          Color.FromArgb(128, 0, 0, 0),
          0.013888889f);

      BaseNode = pathNode;
    }

    public StarShape()
    {
      Load((int)(points + 0.5), innerRadius, polygonMode);
    }
  };

  public class CaptionBubbleShape : ShapeDefinition
  {
    double pointerLength = 0.8;
    [Display("Pointer Length"), Number(0, 1, 0.8, 0, 1)]
    public double PointerLength
    {
      get { return pointerLength; }
      set { pointerLength = value; Load(); }
    }

    double pointerCurvature = 0;
    [Display("Pointer Curvature"), Number(-1, 1, 0, 0, 1)]
    public double PointerCurvature
    {
      get { return pointerCurvature; }
      set { pointerCurvature = value; Load(); }
    }

    double pointerSpread = 16;
    [Display("Pointer Spread"), Number(5, 45, 16, 0, 1)]
    public double PointerSpread
    {
      get { return pointerSpread; }
      set { pointerSpread = value; Load(); }
    }

    double pointerAngle = 270 - 45;
    [Display("Pointer Angle"), Number(0.1, 360, (360 - 135), 0, 1)]
    public double PointerAngle
    {
      get { return pointerAngle; }
      set { pointerAngle = value; Load(); }
    }

    double roundness = 0.2;
    [Display("Roundness"), Number(0.0, 0.5, 0.2, 0, 1)]
    public double Roundness
    {
      get { return roundness; }
      set { roundness = value; Load(); }
    }

    double loopFrequency = 8;
    [Number(3, 10, 8, 1, 1, DecimalDigits = 0)]
    public double Loops
    {
      get { return loopFrequency; }
      set { loopFrequency = value; Load(); }
    }

    double loopShape = 0;
    [Number( -1, 1, 0, 0, 1)]
    public double LoopShape
    {
      get { return loopShape; }
      set { loopShape = value; Load(); }
    }

    string caption = "@&#%!!";
    [Display("Caption")]
    public string Caption 
    {
      get { return caption; }
      set 
      { 
        caption = value;
        Load();
      }
    }

    string PointString(PointF pt, PointF offset)
    {
      float x = pt.X + offset.X, y = pt.Y + offset.Y;
      return " " + x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture) + " ";
    }
    /// <summary>
    /// Load rebuilds a group: a triangular pointer path plus a rounded-rectangle outline, both in
    /// the fill path, with a TextShape node on top holding caption. The group becomes BaseNode.
    /// </summary>
    void Load()
    {
      RectangleNode rectNode = new RectangleNode();
      rectNode.RectangleF = new RectangleF(0.25f, 0.25f, 0.5f, 0.5f);
      float radius = Macro.min(rectNode.RectangleF.Width, rectNode.RectangleF.Height);
      // With roundness 0.2 on the 0.5-wide rectangle, each corner radius is 0.1 plus 1e-6.
      rectNode.XRadius = (float)(roundness * radius + 1e-6f);
      rectNode.YRadius = (float)(roundness * radius + 1e-6f);

      var path = new PathNode(true);
      Matrix2D pointerAngleMatrix = new Matrix2D(), spread1 = new Matrix2D(), spread2 = new Matrix2D();
      pointerAngleMatrix.Rotate((float)pointerAngle);
      spread1.Rotate(-(float)pointerSpread / 2);
      spread2.Rotate((float)pointerSpread / 2);
      // The tip lies 0.25 + pointerLength × 0.25 from the centre, which is 0.45 at the default
      // 0.8. It is then rotated by pointerAngle.
      PointF pointerPoint = new PointF(0, (float)(-(0.25 + pointerLength * 0.25)));
      pointerPoint = pointerAngleMatrix.TransformPoint(pointerPoint);
      // The tip-to-centre vector is rotated by ±spread/2 and added back to the tip. This gives the
      // two base points, which open pointerSpread degrees apart as seen from the tip.
      PointF p2 = spread1.TransformPoint(new PointF(-pointerPoint.X, -pointerPoint.Y));
      PointF p3 = spread2.TransformPoint(new PointF(-pointerPoint.X, -pointerPoint.Y));
      p2 = new PointF(p2.X + pointerPoint.X, p2.Y + pointerPoint.Y);
      p3 = new PointF(p3.X + pointerPoint.X, p3.Y + pointerPoint.Y);
      PointF offset = new PointF(0.5f, 0.5f);
      // The triangle is written as SVG text, offset to the unit square's centre. The rectangle
      // outline is then appended to the same GraphicsPath without connecting it.
      path.SVGFormattedPath = "M " + PointString(p2, offset) + "L " + PointString(p3, offset) + PointString(pointerPoint, offset) + PointString(p2, offset) + "z ";
      path.Path.AddPath(rectNode.GetPath(true), false);

      if (BaseNode != null)
        path.Style = BaseNode.Style;
      else
        path.Style = new ShapeNodeStyle(Color.FromArgb(255, 255, 255, 200), Color.FromArgb(128, 0, 0, 0), 0);

      // A nested TextShape supplies the text node, resized to the bubble's rectangle.
      TextShape textShape = new TextShape();
      textShape.Text = caption;
      textShape.BaseNode.RectangleF = new RectangleF(0.25f, 0.25f, 0.5f, 0.5f);

      ShapeNode container = new ShapeNode();
      container.Visible = true;
      container.Id = "captionbubblecontainer";
      container.RectangleF = new RectangleF(0.25f, 0.25f, 0.5f, 0.5f);
      // The container takes the path's style, which is also the carried-over style on later loads.
      container.Style = path.Style;
      path.Visible = true;
      textShape.BaseNode.Visible = true;

      container.Add(path);
      container.Add(textShape.BaseNode);

      BaseNode = container;
    }
    public CaptionBubbleShape()
    {
      Load();
    }
  };


  public class EllipseShape : ShapeDefinition
  {
    public EllipseShape()
    {
      var node = new EllipseNode();
      node.RectangleF = new RectangleF(0.25f, 0.25f, 0.5f, 0.5f);
      node.Style = new ShapeNodeStyle(
        Color.FromArgb(128, 64, 64, 128),
        Color.FromArgb(128, 0, 0, 0),
        0.013888889f);
      BaseNode = node;
    }
  };

  public class SvgShape : ShapeDefinition
  {
    string path = "c:/myco/test media/interesting/gnome-dev-harddisk.svg";

    [Display("File Path")]
    public string Path
    {
      get { return path; }
      set
      {
        try
        {
          // Load runs before the field is stored. If Load throws, the exception is caught and both
          // path and BaseNode keep their previous values.
          Load(value);
          path = value;
        }
        catch (Exception)
        {
        }
      }
    }

    void Load(string path)
    {
      var node = new CanvasNode();
      node.Import = new SvgImport(path);

      // The Full preset sizes the imported content to the node's whole box. Both default style
      // colours have alpha 0.
      node.Box.ContentRectangle = new TelveTix.CoreGraphics.Layout.LayoutRectangle(TelveTix.CoreGraphics.Layout.LayoutRectangle.Preset.Full);

      if (BaseNode != null)
        node.Style = BaseNode.Style;
      else
        node.Style = new ShapeNodeStyle(
          Color.FromArgb(0, 255, 255, 255),
          Color.FromArgb(0, 0, 0, 0),
          0.013888889f);

      BaseNode = node;
    }

    public SvgShape()
    {
      Load(path);
    }
  };

  public class TextShape : ShapeDefinition
  {
    public enum TextStyle
    {
      Regular,
      Bold,
      Italic,
    }

    TextStyle fontStyle;
    [Display("Font Style")]
    public TextStyle FontStyle {
      get { return fontStyle; }
      set { fontStyle = value; }
    }

    string text = "blah";
    [Display("Text")]
    public string Text 
    {
      get { return text; }
      // The text is pushed straight into the current TextNode, so this relies on BaseNode still
      // being the node the constructor built.
      set
      {
        text = value;
        var node = BaseNode as TextNode;
        node.Text = value;
        text = value;
      }
    }

    public TextShape()
    {
      var node = new TextNode();
      // The text node fills the whole unit square, unlike the 0.25-inset rectangles the other
      // shapes use.
      node.RectangleF = new RectangleF(0 , 0f, 1f, 1f);
      node.ProportionalResizing = true;
      node.Text = text;
      node.FontDescriptor = "Arial, 0.1px, style=Bold";
      node.Antialias = true;
      node.Style = new ShapeNodeStyle(
        Color.FromArgb(225, 64, 64, 64),
        Color.FromArgb(0, 200, 200, 255),
        0.008333334f);
      BaseNode = node;
    }
  }

}
