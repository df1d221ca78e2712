using System.Reflection;
using Clipper2Lib;

namespace Tangram.Tests;

public class CreationPageTests
{
    // A new design, the tray shown, the small Modern triangle dropped on the board at 556,488.
    static readonly string[] FirstTriangle = { "tap plus.png", "tap 200 300", "drag 352 756 -200 -400", "tap 200 100" };

    public CreationPageTests()
    {
        TestPhone.Reset();
        TestPhone.Run();
    }

    /// <summary>
    /// Keeps only board pieces, in the screen's order. The snapping test relies on that order when
    /// it takes [1] as the second piece dropped.
    /// </summary>
    static string[] Pieces(string screen) => screen.Split('\n').Where(l => l.Contains("piece") && !l.Contains("(tray)")).Select(l => l.Trim()).ToArray();

    [Fact]
    public void NewDesignShowsTheTrayOfEachSetAndSize()
    {
        string output = TestPhone.Run("tap plus.png", "tap 200 300");
        string screen = TestPhone.LastScreen(output);
        Assert.StartsWith("== Untitled* ==", screen);
        Assert.Equal(7, screen.Split('\n').Count(l => l.Contains("(tray)")));
        Assert.Contains("button Modern", screen);

        // Set keeps the size; Size cycles Small, Medium, Large and back, each showing its seven pieces.
        output = TestPhone.Run("tap plus.png", "tap 200 300", "tap Modern", "tap Small", "tap Medium", "tap Large");
        // Twenty characters from "size" hold the whole size however long its numbers are, e.g.
        // "size 143.76x53.25 ro". A line without "size" makes Substring throw.
        var parallelograms = output.Split('\n').Where(l => l.Contains("fill YellowGreen (tray)")).Select(l => l.Substring(l.IndexOf("size"), 20)).ToArray();
        Assert.Equal(new[] { "size 104x40 rotation", "size 143.76x53.25 ro", "size 200x72 rotation", "size 104x40 rotation" }, parallelograms);
        screen = TestPhone.LastScreen(output);
        Assert.Contains("button Classic", screen);
        Assert.Contains("button Small", screen);
        Assert.Equal(7, screen.Split('\n').Count(l => l.Contains("(tray)")));
        Assert.Contains("button Modern", TestPhone.LastScreen(TestPhone.Run("tap plus.png", "tap 200 300", "tap Modern", "tap Classic")));
    }

    [Fact]
    public void DraggedTrayPieceGrowsAndStaysOnTheBoard()
    {
        string screen = TestPhone.LastScreen(TestPhone.Run("tap plus.png", "tap 200 300", "tap Small", "drag 39 666 100 -300"));
        // The medium circle starts at 429.4,856.4 in the tray, at scale 1/Sqrt2; it ends moved by the
        // drag and lifted by its height above the finger.
        Assert.Equal("piece path at 529.4,457.89 size 98.51x98.51 rotation 0 fill #CCFF4500 centre on screen 138.7,267.1", Assert.Single(Pieces(screen)));
        Assert.Contains("button rightr.png", screen);
    }

    [Fact]
    public void DraggingEmptySpacePansTheBoardWithinTheScreen()
    {
        Assert.Contains("board graph on screen at -390,-190", TestPhone.LastScreen(TestPhone.Run("tap plus.png", "drag 200 100 50 50")));
        // A drag of 900 is not applied in full: the board stops at 0,0.
        Assert.Contains("board graph on screen at 0,0", TestPhone.LastScreen(TestPhone.Run("tap plus.png", "drag 200 100 900 900")));
    }

    [Fact]
    public void SelectedPieceRotatesFlipsAndIsDeleted()
    {
        // Two right turns and one left leave a single 45° turn, and the flip comes on top of it.
        var lines = FirstTriangle.Concat(new[] { "tap 170 300", "tap rightr.png", "tap rightr.png", "tap leftr.png", "tap flip.png" }).ToArray();
        string screen = TestPhone.LastScreen(TestPhone.Run(lines));
        Assert.Equal("piece polygon(3) at 556,488 size 72x72 rotation 45 flipped fill #CCFF8C00 centre on screen 152,284", Assert.Single(Pieces(screen)));

        screen = TestPhone.LastScreen(TestPhone.Run(lines.Append("tap delete.png").ToArray()));
        Assert.Empty(Pieces(screen));
    }

    [Theory]
    // vertex onto vertex: dropped at 630,495, its corner 12 from the first's
    [InlineData(-126, -393, "620,488")]
    // vertex onto an edge: its corner 6 right of the first's vertical edge
    [InlineData(-130, -372, "620,516")]
    // the first's vertex onto its edge: its top edge 10 below the first's corner
    [InlineData(-160, -326, "596,552")]
    // too far for any snap: stays where it was dropped
    [InlineData(-100, -300, "656,588")]
    public void DroppedPieceSnapsToTheNearestVertexOrEdge(int dx, int dy, string end)
    {
        string output = TestPhone.Run(FirstTriangle.Append($"drag 352 756 {dx} {dy}").ToArray());
        Assert.StartsWith($"piece polygon(3) at {end} ", Pieces(TestPhone.LastScreen(output))[1]);
        // The outline drawn before the finger lifts already sits at the snapped place, so the snap
        // is shown during the drag and not only after it.
        string dragging = output.Substring(output.LastIndexOf("[drag] before the finger lifts:", StringComparison.Ordinal));
        Assert.Contains($"at {end} size 72x72 rotation 0 fill Transparent (outline)", dragging);
    }

    [Fact]
    public void SaveRefusesOverlapsFirstThenTheLicence()
    {
        // The second triangle is dropped 10 right of and 10 below the first (566,498 against
        // 556,488), so the two overlap. Its drag report shows no outline before the first "> ".
        string output = TestPhone.Run(FirstTriangle.Concat(new[] { "drag 352 756 -190 -390", "tap 200 100", "tap save.png", "ok" }).ToArray());
        string dragging = output.Substring(output.LastIndexOf("[drag] before the finger lifts:", StringComparison.Ordinal));
        Assert.DoesNotContain("(outline)", dragging.Substring(0, dragging.IndexOf("> ", StringComparison.Ordinal)));
        Assert.Contains("[alert] Error: Objects are overlapped. [确定]", output);
        Assert.Contains("piece polygon(3) at 566,498 size 72x72 rotation 0 fill #CCFF8C00", TestPhone.LastScreen(output));

        // Without overlaps, the licence refusal comes before any name prompt, and no Untitled file
        // is written.
        output = TestPhone.Run(FirstTriangle.Concat(new[] { "tap save.png", "ok" }).ToArray());
        Assert.Contains("[alert] 提示: 非会员不能保存。开通会员解锁所有功能。 [确定]", output);
        Assert.DoesNotContain("[prompt]", output);
        Assert.Empty(Directory.GetFiles(TestPhone.DataFolder, "Untitled*"));
    }

    [Fact]
    public void RenameIsRefusedByTheLicence()
    {
        string output = TestPhone.Run("tap 正方形", "tap rename.png", "ok");
        Assert.Contains("[alert] 提示: 非会员不能重命名文件。开通会员解锁所有功能。 [确定]", output);
        Assert.DoesNotContain("[prompt]", output);
        Assert.StartsWith("== 正方形 ==", TestPhone.LastScreen(output));
    }

    [Fact]
    public void ExportOfAnOpenedDesignWritesItsSvgsAndShowsTheImage()
    {
        // With the colour switch off, the image shown is the black drawing. 1104 is four times the
        // 276-unit view box, so 552,552 is its centre.
        string output = TestPhone.Run("tap 正方形", "tap camera.png", "tap colorSwitch", "tap export.png");
        Assert.StartsWith("== 正方形 ==\n  picture shown\n  switch colorSwitch off", TestPhone.LastScreen(output).Replace("\r", ""));
        string svg = File.ReadAllText(Path.Combine(TestPhone.DataFolder, "正方形.svg"));
        Assert.Contains("viewBox=\"390 390 276 276\"", svg);
        Assert.Contains("fill=\"#ff6347\"", svg);
        Assert.Contains("fill=\"#000000\"", File.ReadAllText(Path.Combine(TestPhone.DataFolder, "正方形.black.svg")));
        using var png = SkiaSharp.SKBitmap.Decode(Path.Combine(TestPhone.Outbox, "正方形.png"));
        Assert.Equal(1104, png.Width);
        Assert.Equal(SkiaSharp.SKColors.Black, png.GetPixel(552, 552));
    }

    [Fact]
    public void ExportOfAChangedDesignStopsAtTheLicence()
    {
        // The deletion marks the design changed (the * in its title), so export first needs a
        // save, and the licence refuses that.
        string output = TestPhone.Run("tap 正方形", "tap 24 288", "tap delete.png", "tap 300 700", "tap camera.png", "ok");
        Assert.Contains("[alert] 提示: 非会员不能保存。", output);
        Assert.StartsWith("== 正方形* ==", TestPhone.LastScreen(output));
    }

    [Fact]
    public void BackReturnsToTheMainPageWithItsDesigns()
    {
        string screen = TestPhone.LastScreen(TestPhone.Run("tap 正方形", "back", "tap plus.png", "back"));
        Assert.StartsWith("== 七巧板大师 ==", screen);
        // The unsaved new design adds no thumbnail, so the count stays at two.
        Assert.Equal(2, screen.Split('\n').Count(l => l.Contains("thumbnail")));
    }

    /// <summary>
    /// Rounding to six places absorbs the error of sine and cosine. Adding 0 turns a -0 into 0.
    /// </summary>
    static (double, double) Round(PointD point) => (Math.Round(point.x, 6) + 0, Math.Round(point.y, 6) + 0);

    [Fact]
    public void RotatedAndFlippedPiecesTurnTheirPaths()
    {
        var piece = new ShapeStruct(ShapeType.Classic_Parallelogram2, Brush.Red);
        piece.Shape.Rotation = 90;
        piece.Rotate();
        Assert.Equal((-16, -48), Round(piece.paths[0][0]));
        // Rotation goes back to 0, so this check is of RotationX alone.
        piece.Shape.Rotation = 0;
        piece.Shape.RotationX = 180;
        piece.Rotate();
        Assert.Equal((-48, -16), Round(piece.paths[0][0]));
        Assert.Equal((-16, 16), Round(piece.paths[0][1]));
    }

    [Fact]
    public void SvgOfAnEmptyBoardIsTheWhole1280Square()
    {
        var page = new CreationPage("empty");
        // SaveSvg is private, so it is called by reflection. With nothing on the board there is
        // nothing to crop to, so the view box is the whole 1280 square from 0,0.
        typeof(CreationPage).GetMethod("SaveSvg", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, new object[] { false });
        Assert.Contains("viewBox=\"0 0 1280 1280\"", File.ReadAllText(Path.Combine(TestPhone.DataFolder, "empty.svg")));
    }
}
