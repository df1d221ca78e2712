// Stand-in for MAUI Essentials' FilePicker, IFilePicker and FileResult as MainPage calls them. On plain
// net10.0 MAUI's FileResult.OpenReadAsync throws (it needs the platform), so the phone's file picker
// hands back a result of its own that opens the picked file.
namespace Microsoft.Maui.Storage
{
    public static class FilePicker
    {
        public static IFilePicker Default => StandIn.Device.Current;
    }

    public interface IFilePicker
    {
        Task<FileResult> PickAsync(PickOptions options = null);
    }

    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }
}
