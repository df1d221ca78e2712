// Stand-in for VectSharp and VectSharp.SVG: the members CreationPage.SaveSvg calls. A page records
// the paths drawn on it and writes them as a real SVG file, cropped to the view box.
using System.Globalization;
using System.Text;

namespace VectSharp
{
    public struct Point
    {
        public double X;
        public double Y;

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Size
    {
        public double Width;
        public double Height;

        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct Colour
    {
        public byte R, G, B, A;

        public static Colour FromRgba(byte r, byte g, byte b, byte a) => new Colour { R = r, G = g, B = b, A = a };

        internal string Hex => $"#{R:x2}{G:x2}{B:x2}";
        internal string Opacity => (A / 255.0).ToString("0.###", CultureInfo.InvariantCulture);
    }

    public static class Colours
    {
        public static Colour Black => Colour.FromRgba(0, 0, 0, 255);
    }

    public abstract class Brush
    {
    }

    public class SolidColourBrush : Brush
    {
        public Colour Colour { get; }

        public SolidColourBrush(Colour colour)
        {
            Colour = colour;
        }
    }

    /// <summary>A path kept as SVG path data.</summary>
    public class GraphicsPath
    {
        internal readonly StringBuilder Data = new();
        bool started;

        static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        public GraphicsPath MoveTo(double x, double y)
        {
            Data.Append($"M {N(x)} {N(y)} ");
            started = true;
            return this;
        }

        public GraphicsPath LineTo(double x, double y)
        {
            if (!started)
            {
                return MoveTo(x, y);
            }
            Data.Append($"L {N(x)} {N(y)} ");
            return this;
        }

        /// <summary>An arc of a circle from startAngle to endAngle (radians, y down), joined to the path by a line.</summary>
        public GraphicsPath Arc(Point centre, double radius, double startAngle, double endAngle)
        {
            LineTo(centre.X + radius * Math.Cos(startAngle), centre.Y + radius * Math.Sin(startAngle));
            // An arc command can't draw a whole turn, so the arc goes in two halves.
            double middle = (startAngle + endAngle) / 2;
            foreach (var (from, to) in new[] { (startAngle, middle), (middle, endAngle) })
            {
                Data.Append($"A {N(radius)} {N(radius)} 0 0 {(to > from ? 1 : 0)} {N(centre.X + radius * Math.Cos(to))} {N(centre.Y + radius * Math.Sin(to))} ");
            }
            return this;
        }

        /// <summary>An elliptical arc from the current point to endPoint, as SVG's arc command.</summary>
        public GraphicsPath EllipticalArc(double radiusX, double radiusY, double axisAngle, bool largeArc, bool sweepClockwise, Point endPoint)
        {
            Data.Append($"A {N(radiusX)} {N(radiusY)} {N(axisAngle * 180 / Math.PI)} {(largeArc ? 1 : 0)} {(sweepClockwise ? 1 : 0)} {N(endPoint.X)} {N(endPoint.Y)} ");
            return this;
        }
    }

    public class Graphics
    {
        internal readonly List<string> Elements = new();

        public void StrokePath(GraphicsPath path, Brush brush, double lineWidth = 1)
        {
            var colour = ((SolidColourBrush)brush).Colour;
            Elements.Add($"<path d=\"{path.Data.ToString().Trim()}\" fill=\"none\" stroke=\"{colour.Hex}\" stroke-opacity=\"{colour.Opacity}\" stroke-width=\"{lineWidth.ToString(CultureInfo.InvariantCulture)}\" />");
        }

        public void FillPath(GraphicsPath path, Brush brush)
        {
            var colour = ((SolidColourBrush)brush).Colour;
            Elements.Add($"<path d=\"{path.Data.ToString().Trim()}\" fill=\"{colour.Hex}\" fill-opacity=\"{colour.Opacity}\" stroke=\"none\" />");
        }
    }

    public class Page
    {
        public double Width { get; private set; }
        public double Height { get; private set; }
        public Point Origin { get; private set; }
        public Graphics Graphics { get; } = new();

        public Page(double width, double height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>Makes the page the rectangle at topLeft of the given size; what is drawn keeps its coordinates.</summary>
        public void Crop(Point topLeft, Size size, bool transform = true)
        {
            Origin = topLeft;
            Width = size.Width;
            Height = size.Height;
        }
    }
}

namespace VectSharp.SVG
{
    public static class SVGContextInterpreter
    {
        public enum TextOptions
        {
            SubsetFonts,
        }

        public static void SaveAsSVG(Page page, string fileName, TextOptions textOption = TextOptions.SubsetFonts)
        {
            string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
            var svg = new StringBuilder();
            svg.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" width=\"{N(page.Width)}\" height=\"{N(page.Height)}\" viewBox=\"{N(page.Origin.X)} {N(page.Origin.Y)} {N(page.Width)} {N(page.Height)}\">");
            foreach (var element in page.Graphics.Elements)
            {
                svg.AppendLine("  " + element);
            }
            svg.AppendLine("</svg>");
            File.WriteAllText(fileName, svg.ToString());
        }
    }
}
