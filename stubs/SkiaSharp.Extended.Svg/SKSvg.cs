// Stand-in for SkiaSharp.Extended.Svg's SKSvg: Load and ViewBox, as ImageViewer.SavePng calls them.
// Parsing and drawing are handed on to Svg.Skia.
namespace SkiaSharp.Extended.Svg
{
    public class SKSvg
    {
        /// <summary>The SVG's view box, in its own units.</summary>
        public SKRect ViewBox { get; private set; }

        public SKPicture Load(string filename)
        {
            var document = global::Svg.SvgDocument.Open<global::Svg.SvgDocument>(filename);
            var box = document.ViewBox;
            ViewBox = SKRect.Create(box.MinX, box.MinY, box.Width, box.Height);
            var svg = new global::Svg.Skia.SKSvg();
            return svg.Load(filename);
        }
    }
}
