/*
 * Drives the main page through scripted phone sessions and checks both the printed screens and the
 * files left on the device. Every test starts from a reset device whose first start unpacked the
 * two sample designs. Each Run is one session fed typed lines, where a file path answers the
 * picker and "ok" closes an alert. Packages are built as zip archives on the fly.
 */
using System.IO.Compression;

namespace Tangram.Tests;

public class MainPageTests
{
    /// <summary>
    /// Resetting and then starting once leaves the samples 正方形 and 圆和三角 in the data folder for
    /// every test.
    /// </summary>
    public MainPageTests()
    {
        TestPhone.Reset();
        TestPhone.Run();
    }

    /// <summary>
    /// Writes each pair as a text entry of a new, uniquely named zip archive; disposing the archive
    /// before returning finishes the file.
    /// </summary>
    static string Package(params (string name, string content)[] entries)
    {
        string path = Path.Combine(TestPhone.DeviceDir, "package-" + Guid.NewGuid() + ".tangram");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }
        return path;
    }

    static string Design => File.ReadAllText(Path.Combine(TestPhone.DataFolder, "正方形.tangram"));

    [Fact]
    public void ImportRenamesAClashingDesignAndShowsIt()
    {
        // The design clashes with the existing 正方形, so it becomes 正方形 2 and its PNG follows that
        // name.
        string package = Package(("正方形.tangram", Design), ("正方形.png", "png"));
        // Tap import, answer the picker with the package path, then close the result alert.
        string output = TestPhone.Run("tap import1.png", package, "ok");
        Assert.Contains("[alert] 提示: 1 files are imported.", output);
        Assert.Contains("thumbnail 正方形 2", TestPhone.LastScreen(output));
        Assert.Equal("png", File.ReadAllText(Path.Combine(TestPhone.DataFolder, "正方形 2.png")));

        // A design without its PNG is shown too, now and at the next start.
        output = TestPhone.Run("tap import1.png", Package(("bare.tangram", Design)), "ok");
        Assert.Contains("thumbnail bare", TestPhone.LastScreen(output));
        Assert.Contains("thumbnail bare", TestPhone.Run());
    }

    [Fact]
    public void ImportErrorsCountWhatWasCopiedBeforeTheFailure()
    {
        string notAPackage = Path.Combine(TestPhone.DeviceDir, "note.txt");
        File.WriteAllText(notAPackage, "hello");
        // A text file is not a zip archive, and the error and the count are printed with no space
        // between them.
        Assert.Contains("[alert] Error: Invalid format.0 files are imported.", TestPhone.Run("tap import1.png", notAPackage, "ok"));

        // The a files come before the unparsable b.tangram stops the import, so the count is 1 and
        // b.tangram is never written.
        string broken = Package(("a.tangram", Design), ("a.png", "png"), ("b.tangram", "not json"), ("b.png", "png"));
        string output = TestPhone.Run("tap import1.png", broken, "ok");
        Assert.Contains("[alert] Error: Invalid format.1 files are imported.", output);
        Assert.Contains("thumbnail a", TestPhone.LastScreen(output));
        Assert.False(File.Exists(Path.Combine(TestPhone.DataFolder, "b.tangram")));

        // An empty picker answer cancels the import without any alert.
        string cancelled = TestPhone.Run("tap import1.png", "");
        Assert.DoesNotContain("[alert]", cancelled);
    }

    [Fact]
    public void SelectModeMarksChecksAllAndLeavesOnEmptySpace()
    {
        string output = TestPhone.Run("tap select.png", "tap 正方形");
        Assert.Contains("thumbnail 正方形 (selected)", TestPhone.LastScreen(output));
        // With carriage returns removed, the newline right after the name shows that 圆和三角 has no
        // selected mark.
        Assert.Contains("thumbnail 圆和三角\n", TestPhone.LastScreen(output).Replace("\r", ""));

        // The second tap unmarks 正方形 before check-all marks both designs.
        output = TestPhone.Run("tap select.png", "tap 正方形", "tap 正方形", "tap checkall.png");
        Assert.Contains("thumbnail 圆和三角 (selected)", TestPhone.LastScreen(output));
        Assert.Contains("thumbnail 正方形 (selected)", TestPhone.LastScreen(output));

        output = TestPhone.Run("tap select.png", "tap checkall.png", "tap uncheckall.png");
        Assert.DoesNotContain("(selected)", TestPhone.LastScreen(output));

        // Tapping away from any thumbnail clears the selection and brings back the normal page
        // with its import button.
        output = TestPhone.Run("tap select.png", "tap checkall.png", "tap 380 40");
        Assert.DoesNotContain("(selected)", TestPhone.LastScreen(output));
        Assert.Contains("button import1.png", TestPhone.LastScreen(output));
    }

    [Fact]
    public void ExportPacksTheSelectionAndSharesIt()
    {
        Assert.Contains("There're no selected files to export.", TestPhone.Run("tap select.png", "tap export.png", "ok"));

        string output = TestPhone.Run("tap select.png", "tap 正方形", "tap export.png", "ok");
        Assert.Contains("[alert] 提示: 1 files are packed.", output);
        // One package lands in the cache folder, named Tangram_ plus 14 digits, holding the design
        // and then its PNG.
        string package = Assert.Single(Directory.GetFiles(TestPhone.CacheFolder, "Tangram_*.tangram"));
        Assert.Matches(@"Tangram_\d{14}\.tangram$", package);
        using (var archive = ZipFile.OpenRead(package))
        {
            Assert.Equal(new[] { "正方形.tangram", "正方形.png" }, archive.Entries.Select(e => e.Name));
        }
        Assert.True(File.Exists(Path.Combine(TestPhone.Outbox, Path.GetFileName(package))));
        Assert.Contains("button import1.png", TestPhone.LastScreen(output));
    }

    [Fact]
    public void DeleteAsksAndRemovesEachFileOfTheDesign()
    {
        Assert.Contains("There're no selected files to delete.", TestPhone.Run("tap select.png", "tap trash.png", "ok"));

        // Answering 取消 keeps both the thumbnail and the design file.
        string kept = TestPhone.Run("tap select.png", "tap 正方形", "tap trash.png", "取消");
        Assert.Contains("thumbnail 正方形", TestPhone.LastScreen(kept));
        Assert.True(File.Exists(Path.Combine(TestPhone.DataFolder, "正方形.tangram")));

        // SVG files that share the base name must go with the design; sorting the remaining names
        // makes the check independent of listing order.
        File.WriteAllText(Path.Combine(TestPhone.DataFolder, "正方形.svg"), "<svg/>");
        File.WriteAllText(Path.Combine(TestPhone.DataFolder, "正方形.black.svg"), "<svg/>");
        string output = TestPhone.Run("tap select.png", "tap 正方形", "tap trash.png", "Confirm", "ok");
        Assert.Contains("[alert] 提示: 1 files are deleted.", output);
        Assert.DoesNotContain("thumbnail 正方形", TestPhone.LastScreen(output));
        Assert.Equal(new[] { "圆和三角.png", "圆和三角.tangram" }, Directory.GetFiles(TestPhone.DataFolder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void TappingAThumbnailOpensTheDesign()
    {
        string screen = TestPhone.LastScreen(TestPhone.Run("tap 圆和三角"));
        Assert.StartsWith("== 圆和三角 ==", screen);
        Assert.Contains("piece path at 572,232 size 136x136 rotation 0 fill OrangeRed", screen);
        Assert.Contains("piece polygon(3) at 572,432 size 136x136 rotation 0 fill DarkOrange", screen);

        // Turning the phone lays the page out again; the design keeps its two pieces.
        screen = TestPhone.LastScreen(TestPhone.Run("tap 圆和三角", "turn", "turn"));
        // Two turns lay the page out twice without duplicating the pieces.
        Assert.Equal(2, screen.Split('\n').Count(l => l.Contains("piece")));
    }
}
