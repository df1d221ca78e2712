/*
 * Builds one puzzle piece in two forms: a MAUI shape for display and a Clipper polygon set for
 * geometry. For each ShapeType the constructor takes vertices or a path string and moves them into
 * a box with a 4-unit margin, for both the filled Shape and a hidden dashed OutlineShape. It then
 * builds paths centred on the origin. Those paths follow the Shape's current Rotation and
 * RotationX through Rotate(double[]), so Rotate() must rebuild them whenever the view is turned or
 * flipped.
 */
using Clipper2Lib;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using Polygon = Microsoft.Maui.Controls.Shapes.Polygon;
using Path = Microsoft.Maui.Controls.Shapes.Path;
using FillRule = Clipper2Lib.FillRule;

namespace Tangram;

using static Tangram.ShapeStruct;
public class ShapeStruct
{
    public ShapeType ShapeType;
    /// <summary>
    /// Assigned in every case before the paths are built, because the Create methods read its
    /// Rotation and RotationX.
    /// </summary>
    public Shape Shape;
    /// <summary>
    /// The same outline with a transparent fill and a dashed stroke; it starts hidden.
    /// </summary>
    public Shape OutlineShape;
    Brush Color;
    /// <summary>
    /// Clipper geometry centred on the origin, which is the centre of the Width by Height box. It
    /// is scaled by multiplier and turned to match Shape, and after a clip it may hold more than
    /// one path.
    /// </summary>
    public PathsD paths;
    /// <summary>
    /// Drawn extent plus 4 on each side. For example, a Triangle with multiplier 2 spans 4 to 132,
    /// so Width is 64*2+8 = 136.
    /// </summary>
    public double Width;
    public double Height;
    double Sqrt2 = Math.Sqrt(2);
    double TG = Math.Tan(Math.PI/8);
    double CTG = 1 / Math.Tan(Math.PI / 8);
    public double multiplier = 1;
    public ShapeStruct(ShapeType type, Brush color, double multiplier = 1)
    {
        // Exact comparison: √2 passes only when it is computed as Math.Sqrt(2), equal to the Sqrt2
        // field. A rounded value such as 1.414 throws.
        if(multiplier != 1 && multiplier != Sqrt2 && multiplier != 2)
        {
            throw new Exception("Internal error!");
        }
        ShapeType = type;
        Color = color;
        this.multiplier = multiplier;

        Geometry geometry = null;
        Polygon polygon = new Polygon();
        PathGeometryConverter geomConv = new ();

        // t holds x,y pairs around the piece's centre. Each case adds the half-extent to move the
        // top-left of the box to the origin, scales by multiplier, then adds the 4 margin.
        double[] t;
        PointCollection points;
        switch (type)
        {
            case ShapeType.Circle:
                // Circle centred at (32m+4, 32m+4) with radius 32m, touching the margin on all
                // four sides.
                geometry = new EllipseGeometry(new Point(32*multiplier+4, 32*multiplier+4), 32*multiplier, 32*multiplier);
                Shape = new Path(geometry);
                OutlineShape = new Path(geometry);
                paths = CreateCircle();
                Width = 64 * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;
            case ShapeType.CompositeTriangle:
                // Vertices span x from -64√2 to 64√2 and y from -32 to 32, so adding 64√2 and 32
                // below puts the box corner at the origin.
                t = new double[] {
                    64 *(1 - Sqrt2), -32, 64, -32,
                    64 * (Sqrt2 * 0.5), 64*(0.5 - Sqrt2 * 0.5), 64 * (Sqrt2), 32, 64 * (0 - Sqrt2), 32};
                points = new ();
                for(int i = 0; i < t.Count(); i+=2)
                {
                    points.Add(new Point((t[i]+64*Sqrt2)*multiplier+4,(t[i+1]+32)*multiplier+4));
                }
                polygon.Points = points;
                Shape = polygon;
                OutlineShape = new Polygon(points);
                paths = CreateCompositeTriangle();
                Width = 64*(Sqrt2*2) * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;
            case ShapeType.Trapezoid:
                t = new double[] {
                    64 * (0.5 - 0.75 * Sqrt2), -32, 64*(0.5 + 0.25 * Sqrt2), -32,
                    64*(0.25 * Sqrt2 - 0.5), 32, 64 * (-0.5 - 0.25 * Sqrt2), 64 * (0.5 - 0.5 * Sqrt2)};
                points = new();
                for(int i = 0; i < t.Count(); i += 2)
                {
                    points.Add(new Point((t[i] + 64 * (0.5+0.25*Sqrt2)) * multiplier + 4, (t[i + 1] + 32) * multiplier + 4));
                }
                polygon.Points = points;
                Shape = polygon;
                OutlineShape = new Polygon(points);
                paths = CreateTrapezoid();
                Width = 64 * (1 + 0.5 * Sqrt2) * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;
            case ShapeType.LeftHalfCircle:
                // Vertical line down the middle, then a large arc with sweep flag 1 from bottom
                // back to top, which passes through the left side.
                geometry = geomConv.ConvertFromString(FormattableString.Invariant($"M{32*multiplier+4},4 L{32 * multiplier + 4},{64 * multiplier + 4} A {32 * multiplier} {32 * multiplier} 0 1 1 {32 * multiplier + 4} 4Z")) as Geometry;
                Shape = new Path(geometry);
                OutlineShape = new Path(geometry);
                paths = CreateLeftHalfCircle();
                Width = 64 * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;
            case ShapeType.RightHalfCircle:
                // Arc with sweep flag 1 from top to bottom through the right side, then a straight
                // edge back up the middle.
                geometry = geomConv.ConvertFromString(FormattableString.Invariant($"M{32 * multiplier+4},4 A {32 * multiplier} {32 * multiplier} 0 1 1 {32 * multiplier + 4} {64 * multiplier + 4} L{32 * multiplier + 4},4Z")) as Geometry;
                Shape = new Path(geometry);
                OutlineShape = new Path(geometry);
                paths = CreateRightHalfCircle();
                Width = 64 * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;
            case ShapeType.CompositeCircle:
                // The top edge stops at x = 64(2√2-1)m+4 before the slanted right edge. The
                // closing arc joins the two left corners with diameter 64m, a half circle on the
                // left edge like the one CreateCompositeCircle removes with a Difference.
                geometry = geomConv.ConvertFromString(FormattableString.Invariant($"M4,4 L{64 * (2 * Sqrt2 - 1) * multiplier + 4},4 L{64 * (2 * Sqrt2) * multiplier + 4},{64 * multiplier + 4} L4,{64 * multiplier + 4} A {32 * multiplier} {32 * multiplier} 0 1 0 4 4Z")) as Geometry;
                Shape = new Path(geometry);
                OutlineShape = new Path(geometry);
                paths = CreateCompositeCircle();
                Width = 64 * (Sqrt2 * 2) * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;
            case ShapeType.Triangle:
                t = new double[] {
                    - 32 , - 32, 32, - 32,
                    32, 32};
                points = new();
                for(int i = 0; i < t.Count(); i += 2)
                {
                    points.Add(new Point((t[i] + 32) * multiplier+4, (t[i + 1]+32) * multiplier+4));
                }
                polygon.Points = points;
                Shape = polygon;
                OutlineShape = new Polygon(points);
                paths = CreateTriangle();
                Width = 64 * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;
            // Each classic piece uses one pattern: centred vertices, an offset of half the box,
            // and then the same array as the source of its paths.
            case ShapeType.Classic_Triangle1:
                t = new double[] {-32, -64, 32, 0, -32, 64};
                points = new();
                for (int i = 0; i < t.Count(); i += 2)
                {
                    points.Add(new Point((t[i] + 32) * multiplier + 4, (t[i + 1] + 64) * multiplier + 4));
                }
                polygon.Points = points;
                Shape = polygon;
                OutlineShape = new Polygon(points);
                // CreatePathsD scales and rotates t in place, so it must run after the loop above
                // has read the unscaled values.
                paths = CreatePathsD(t);
                Width = 64 * multiplier + 8;
                Height = 128 * multiplier + 8;
                break;
            case ShapeType.Classic_Parallelogram2:
                t = new double[] {-48,16, -16, -16, 48, -16, 16, 16};
                points = new();
                for (int i = 0; i < t.Count(); i += 2)
                {
                    points.Add(new Point((t[i] + 48) * multiplier + 4, (t[i + 1] + 16) * multiplier + 4));
                }
                polygon.Points = points;
                Shape = polygon;
                OutlineShape = new Polygon(points);
                paths = CreatePathsD(t);
                Width = 96 * multiplier + 8;
                Height = 32 * multiplier + 8;
                break;
            case ShapeType.Classic_Triangle3:
                t = new double[] {-64, -32, 64, -32, 0, 32};
                points = new();
                for (int i = 0; i < t.Count(); i += 2)
                {
                    points.Add(new Point((t[i] + 64) * multiplier + 4, (t[i + 1] + 32) * multiplier + 4));
                }
                polygon.Points = points;
                Shape = polygon;
                OutlineShape = new Polygon(points);
                paths = CreatePathsD(t);
                Width = 128 * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;
            case ShapeType.Classic_Triangle4:
                t = new double[] {-32, 16, 0, -16, 32, 16};
                points = new();
                for (int i = 0; i < t.Count(); i += 2)
                {
                    points.Add(new Point((t[i] + 32) * multiplier + 4, (t[i + 1] + 16) * multiplier + 4));
                }
                polygon.Points = points;
                Shape = polygon;
                OutlineShape = new Polygon(points);
                paths = CreatePathsD(t);
                Width = 64 * multiplier + 8;
                Height = 32 * multiplier + 8;
                break;
            case ShapeType.Classic_Square5:
                t = new double[] {-32, 0, 0, -32, 32, 0, 0, 32};
                points = new();
                for (int i = 0; i < t.Count(); i += 2)
                {
                    points.Add(new Point((t[i] + 32) * multiplier + 4, (t[i + 1] + 32) * multiplier + 4));
                }
                polygon.Points = points;
                Shape = polygon;
                OutlineShape = new Polygon(points);
                paths = CreatePathsD(t);
                Width = 64 * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;
            case ShapeType.Classic_Triangle6:
                t = new double[] {-32, 32, 32, -32, 32, 32};
                points = new();
                for (int i = 0; i < t.Count(); i += 2)
                {
                    points.Add(new Point((t[i] + 32) * multiplier + 4, (t[i + 1] + 32) * multiplier + 4));
                }
                polygon.Points = points;
                Shape = polygon;
                OutlineShape = new Polygon(points);
                paths = CreatePathsD(t);
                Width = 64 * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;
            case ShapeType.Classic_Triangle7:
                t = new double[] {-16, 0, 16, -32, 16, 32};
                points = new();
                for (int i = 0; i < t.Count(); i += 2)
                {
                    points.Add(new Point((t[i] + 16) * multiplier + 4, (t[i + 1] + 32) * multiplier + 4));
                }
                polygon.Points = points;
                Shape = polygon;
                OutlineShape = new Polygon(points);
                paths = CreatePathsD(t);
                Width = 32 * multiplier + 8;
                Height = 64 * multiplier + 8;
                break;

        }
        Color = color;
        // Every case must have set Shape and OutlineShape by this point.
        Shape.Fill = Color;
        Shape.Stroke = Brush.Gold;
        Shape.StrokeThickness = 2;
        Shape.StrokeLineJoin = PenLineJoin.Round;
        Shape.Background = Brush.Transparent;
        OutlineShape.Fill = Brush.Transparent;
        OutlineShape.Stroke = Brush.Gold;
        OutlineShape.StrokeThickness = 2;
        OutlineShape.StrokeLineJoin = PenLineJoin.Round;
        // Dashes of 2 with gaps of 1.
        OutlineShape.StrokeDashArray = new DoubleCollection(new double[] { 2, 1 });
        OutlineShape.IsVisible = false;
    }
    /// <summary>
    /// Turns x,y pairs in place around the origin to match Shape, whose Rotation is in clockwise
    /// degrees. With RotationX 0 the angle is negated, giving the standard x·cos−y·sin,
    /// x·sin+y·cos. For example, 90° moves (32,0) to (0,32), which is clockwise on a y-down screen.
    /// With RotationX 180, y is negated first and the angle kept, which equals rotating and then
    /// mirroring. Any other RotationX rotates by the un-negated angle without mirroring.
    /// </summary>
    public void Rotate(double[] points)
    {
        var angle = Shape.Rotation / 180 * Math.PI;
        if (Shape.RotationX == 0)
            angle = -angle;
        else if (Shape.RotationX == 180)
        {
            for (int i = 1; i < points.Count(); i += 2)
            {
                points[i] = -points[i];
            }
        }
        for (int i = 0; i < points.Count(); i += 2)
        {
            var x1 = points[i];
            var y1 = points[i + 1];
            var x = x1 * Math.Cos(angle) + y1 * Math.Sin(angle);
            var y = -x1 * Math.Sin(angle) + y1 * Math.Cos(angle);
            points[i] = x;
            points[i + 1] = y;
        }
    }
    /// <summary>
    /// Scales and rotates the caller's array in place, then wraps it as a single Clipper path, so
    /// each call needs a fresh array.
    /// </summary>
    PathsD CreatePathsD(double[] points)
    {
        for(int i = 0; i < points.Length; i++)
        {
            points[i] *= multiplier;
        }
        Rotate(points);
        PathD path = Clipper.MakePath(points);
        PathsD paths = new();
        paths.Add(path);
        return paths;
    }
    PathsD CreateCircle()
    {
        // Clipper.Ellipse gives a 24-point polygon. It is not rotated, because turning or flipping
        // a circle about its centre changes nothing.
        var path = Clipper.Ellipse(new PointD(0, 0), 32 * multiplier, 32 * multiplier, 24);
        PathsD paths = new PathsD();
        paths.Add(path);
        return paths;
    }
    PathsD CreateCompositeTriangle()
    {
        double[] t = {
            64 * (1 - Sqrt2), -32, 64, -32,
            64 * (Sqrt2 * 0.5), 64 * (0.5 - Sqrt2 * 0.5), 64 * (Sqrt2), 32, 64 * (0 - Sqrt2), 32};
        // The literal is in unit size, so it is scaled here before Rotate applies the Shape's
        // current turn.
        for (int i = 0; i < t.Count(); i++)
        {
            t[i] *= multiplier;
        }
        Rotate(t);
        var path = Clipper.MakePath(t);
        PathsD paths = new();
        paths.Add(path);
        return paths;
    }
    PathsD CreateTrapezoid()
    {
        double[] t = {
                    64 * (0.5 - 0.75 * Sqrt2), -32, 64*(0.5 + 0.25 * Sqrt2), -32,
                    64*(0.25 * Sqrt2 - 0.5), 32, 64 * (-0.5 - 0.25 * Sqrt2), 64 * (0.5 - 0.5 * Sqrt2)};
        for (int i = 0; i < t.Count(); i++)
        {
            t[i] *= multiplier;
        }
        Rotate(t);
        var path = Clipper.MakePath(t);
        PathsD paths = new();
        paths.Add(path);
        return paths;
    }
    PathsD CreateLeftHalfCircle()
    {
        var objectPath = Clipper.Ellipse(new PointD(0, 0), 32 * multiplier, 32 * multiplier, 24);
        PathsD objectPaths = new PathsD();
        objectPaths.Add(objectPath);

        // Rectangle over the right half of the circle's box (x from 0 to 32m), turned with the
        // piece. Subtracting it leaves the left half in the Shape's orientation.
        double[] t = {0, - 32 * multiplier, 32 * multiplier, -32 * multiplier,
            32 * multiplier, 32 * multiplier, 0, 32 * multiplier};
        Rotate(t);

        var path = Clipper.MakePath(t);
        PathsD paths = new PathsD();
        paths.Add(path);
        // Precision 2 rounds the resulting coordinates to two decimals.
        return Clipper.Difference(objectPaths,paths, FillRule.NonZero, 2);
    }
    PathsD CreateRightHalfCircle()
    {
        var objectPath = Clipper.Ellipse(new PointD(0, 0), 32 * multiplier, 32 * multiplier, 24);
        PathsD objectPaths = new PathsD();
        objectPaths.Add(objectPath);

        double[] t = {0, - 32 * multiplier, 32 * multiplier, -32 * multiplier,
            32 * multiplier, 32 * multiplier, 0, 32 * multiplier};
        Rotate(t);

        var path = Clipper.MakePath(t);
        PathsD paths = new PathsD();
        paths.Add(path);
        // Intersecting with the same rectangle keeps the right half instead.
        return Clipper.Intersect(objectPaths, paths, FillRule.NonZero, 2);
    }
    PathsD CreateCompositeCircle()
    {
        // Unrotated outline spanning x from -64√2 to 64√2. The half disc is cut before rotating,
        // because its centre (-64√2·m, 0) is given in unrotated coordinates.
        double[] t = {
            64 * ( - Sqrt2), -32, 64 * (Sqrt2 - 1), -32,
                    64 * ( Sqrt2), 32, 64 * (- Sqrt2), 32};
        for (int i = 0; i < t.Count(); i++)
        {
            t[i] *= multiplier;
        }
        var path = Clipper.MakePath(t);
        PathsD paths = new PathsD();
        paths.Add(path);

        var objectPath = Clipper.Ellipse(new PointD(64*-Sqrt2*multiplier,0), 32 * multiplier, 32 * multiplier, 24);
        PathsD objectPaths = new PathsD();
        objectPaths.Add(objectPath);

        // The difference can return several paths, so each one is flattened to x,y pairs, rotated
        // and rebuilt.
        PathsD res = Clipper.Difference(paths, objectPaths, FillRule.NonZero, 2);
        PathsD rotatedPaths = new PathsD();
        foreach (var item in res)
        {
            List<double> coordinates = new List<double>();
            foreach (var point in item)
            {
                coordinates.Add(point.x);
                coordinates.Add(point.y);
            }
            var points = coordinates.ToArray();
            Rotate(points);
            var part =  Clipper.MakePath(points);
            rotatedPaths.Add(part);
        }
        return rotatedPaths;
    }
    PathsD CreateTriangle()
    {
        double[] t = {
            - 32 * multiplier, - 32 * multiplier, 32 * multiplier, - 32 * multiplier,
            32 * multiplier, 32 * multiplier};
        Rotate(t);
        var path = Clipper.MakePath(t);
        PathsD paths = new();
        paths.Add(path);
        return paths;
    }

    /// <summary>
    /// Rebuilds paths from fixed unrotated vertices with the Shape's current Rotation and
    /// RotationX, so call it after changing either. The angle is absolute, so repeated calls don't
    /// add up. Circle keeps its paths, and the classic vertex arrays here must stay equal to the
    /// constructor's.
    /// </summary>
    public void Rotate()
    {
        double[] t = null;
        switch (ShapeType)
        {
            case ShapeType.Circle:
                break;
            case ShapeType.CompositeTriangle:
                paths = CreateCompositeTriangle();
                break;
            case ShapeType.Trapezoid:
                paths = CreateTrapezoid();
                break;
            case ShapeType.LeftHalfCircle:
                paths = CreateLeftHalfCircle();
                break;
            case ShapeType.RightHalfCircle:
                paths = CreateRightHalfCircle();
                break;
            case ShapeType.CompositeCircle:
                paths = CreateCompositeCircle();
                break;
            case ShapeType.Triangle:
                paths = CreateTriangle();
                break;
            case ShapeType.Classic_Triangle1:
                t = new double[] {-32, -64, 32, 0, -32, 64};
                paths = CreatePathsD(t);
                break;
            case ShapeType.Classic_Parallelogram2:
                t = new double[] {-48, 16, -16, -16, 48, -16, 16, 16};
                paths = CreatePathsD(t);
                break;
            case ShapeType.Classic_Triangle3:
                t = new double[] {-64, -32, 64, -32, 0, 32};
                paths = CreatePathsD(t);
                break;
            case ShapeType.Classic_Triangle4:
                t = new double[] {-32, 16, 0, -16, 32, 16};
                paths = CreatePathsD(t);
                break;
            case ShapeType.Classic_Square5:
                t = new double[] {-32, 0, 0, -32, 32, 0, 0, 32};
                paths = CreatePathsD(t);
                break;
            case ShapeType.Classic_Triangle6:
                t = new double[] {-32, 32, 32, -32, 32, 32};
                paths = CreatePathsD(t);
                break;
            case ShapeType.Classic_Triangle7:
                t = new double[] {-16, 0, 16, -32, 16, 32};
                paths = CreatePathsD(t);
                break;
        }
    }
}
