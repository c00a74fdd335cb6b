/*
 * Draws one shape into each processed image. A 1×1 CanvasNode keeps the current ShapeDefinition's
 * BaseNode as its child with Id "shape". Setting Type or Shape, or any BaseNodeChanged event from
 * the shape, replaces that child. ProcessCore scales the unit canvas up to the image size.
 */
using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.NodeLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
  /// <summary>
  /// Creates a shape which may be expressed as a path, a textnode, or any kind of
  /// more complex group of paths/nodes/resources.
  /// </summary>
  public class Shapes : StandardFilter
  {
    ShapeDefinition shape = null;
    ShapeDefinition.Shape type = ShapeDefinition.Shape.Rectangle;
    CanvasNode container = new CanvasNode("shape_container", true);

    public Shapes()
    {
      ProcessCore += new ProcessCallback( Shapes_ProcessCore );
      container.Dimensions = new System.Drawing.SizeF(1, 1);
      // Assigning the default type to itself runs the Type setter, which creates the initial shape
      // and fills the container.
      Type = type; // force an update
    }

    [PeerModifier, Display("Shape")]
    public ShapeDefinition.Shape Type
    {
      get { return type; }
      set
      {
        // A new shape is built and subscribed on every set. type is stored only after Create
        // succeeds, so an unknown value leaves it unchanged.
        try
        {
          shape = ShapeDefinition.Create(value);
          if (shape != null)
          {
            shape_BaseNodeChanged();
            shape.BaseNodeChanged += new ShapeDefinition.NodeChangeHandler(shape_BaseNodeChanged);
          }
        }
        catch (System.Exception e)
        {
          throw e;
        }
        type = value;
      }
    }
    [PeerModifier, Display]
    public ShapeDefinition Shape
    {
      get { return shape; }
      set
      {
        shape = value;
        if (shape != null)
        {
          shape_BaseNodeChanged();
          shape.BaseNodeChanged += new ShapeDefinition.NodeChangeHandler(shape_BaseNodeChanged);
        }
      }
    }
    [Canvas(CanvasAttribute.CanvasType.Shapes), Display]
    public CanvasNode Container
    {
      get { return container; }
      set { container = value; }
    }

    public override string ToString()
    {
      return "Shapes";
    }
    ImageLock Shapes_ProcessCore(ImageLock imageSrc, double pixelAspect)
    {
      Matrix2D matrix = new Matrix2D();
      // For a 640×480 image with pixelAspect 1, the unit point (0.5, 0.5) lands at pixel (320,
      // 240).
      matrix.Scale((float)(imageSrc.Width * pixelAspect), (float)imageSrc.Height);
      container.DrawTo(imageSrc, matrix);
      return imageSrc;
    }

    void shape_BaseNodeChanged()
    {
      // The old child is removed by Id, and the new node is given that Id so the next change can
      // find and remove it.
      container.Remove("shape");
      ShapeNode sn = shape.BaseNode;
      sn.Id = "shape";
      sn.Visible = true;
      container.Add(sn);
      container.UpdateLayout();
    }
  };
}
