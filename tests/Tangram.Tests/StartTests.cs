/*
 * Checks start-up on a fresh install: the first start unpacks the samples and shows them once, and
 * later starts neither duplicate them nor refill an emptied data folder.
 */
namespace Tangram.Tests;

public class StartTests
{
    /// <summary>
    /// Only resets the device, so each test's first Run is the app's first start.
    /// </summary>
    public StartTests()
    {
        TestPhone.Reset();
    }

    [Fact]
    public void FirstStartUnpacksTheSamplesOnceAndShowsThem()
    {
        string first = TestPhone.Run();
        Assert.StartsWith("== 七巧板大师 ==", first);
        Assert.Contains("thumbnail 正方形", first);
        Assert.Contains("thumbnail 圆和三角", first);
        Assert.True(File.Exists(Path.Combine(TestPhone.DataFolder, "正方形.png")));

        string second = TestPhone.Run();
        Assert.Single(second.Split('\n'), l => l.Contains("thumbnail 正方形"));
    }

    [Fact]
    public void EmptiedSampleFolderStaysEmpty()
    {
        TestPhone.Run();
        foreach (var file in Directory.GetFiles(TestPhone.DataFolder))
        {
            File.Delete(file);
        }
        Assert.DoesNotContain("thumbnail", TestPhone.Run());
    }
}
