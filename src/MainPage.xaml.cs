/*
 * Shows the designs saved in a data folder as a grid of tappable thumbnails, and lets the user
 * open, create, import, export and delete them. The grid is not edited directly. Callers put Add,
 * Update or Delete entries into the static refreshQueue, and DoRefreshAction drains it on the main
 * thread, finding tiles by the StyleId that holds each design name. The queue is also drained each
 * time the page appears, so entries queued while the page was hidden are applied then. Select mode
 * swaps the toolbars and collects tapped names in selectedNames, which export and delete act on;
 * leaving select mode clears the names and the highlights.
 */
using System.IO.Compression;

namespace Tangram;

public partial class MainPage : ContentPage
{
    int count = 0;
    /// <summary>
    /// True between SwitchMode(true) and SwitchMode(false); while it is set, a tile tap toggles
    /// selection instead of opening the design.
    /// </summary>
    bool isSelectMode = false;

    /// <summary>
    /// Static so that entries can be queued from outside this instance; entries are applied in the
    /// order they were queued and are removed as they are applied.
    /// </summary>
    public static Queue<Action> refreshQueue = new Queue<Action>();
    /// <summary>
    /// Holds the StyleIds of the highlighted tiles in tap order; tapping toggles a name, so a tap
    /// never adds a name twice.
    /// </summary>
    List<string> selectedNames = new List<string>();
    /// <summary>
    /// One recognizer is shared by all tiles, and the handler finds the tapped tile through its
    /// sender.
    /// </summary>
    TapGestureRecognizer borderTapGesture = new TapGestureRecognizer();

    public MainPage()
    {
        InitializeComponent();

        NavigationPage.SetBackButtonTitle(this, Util.LOC("Back"));
        Title = Util.LOC("Tangram Studio");
        borderTapGesture.Tapped += OnBorderTapped;

        TapGestureRecognizer flexLayoutTapGesture = new TapGestureRecognizer();
        flexLayoutTapGesture.Tapped += OnFlexLayoutClicked;
        this.flexLayout.GestureRecognizers.Add(flexLayoutTapGesture);
        // Wired before Refresh runs, so the tiles built at startup also trigger the scroll and
        // mode reset.
        flexLayout.ChildAdded += FlexLayout_ChildAdded;

        this.flexLayout.SizeChanged += FlexLayout_SizeChanged;
        // Runs last, after the handlers above are attached, so the first tiles already respond to
        // taps.
        Refresh();
    }

    private void FlexLayout_SizeChanged(object? sender, EventArgs e)
    {
        // Not awaited: it starts a scroll to the end of the grid and returns at once.
        scrollView.ScrollToAsync(flexLayout, ScrollToPosition.End, true);
    }

    private void FlexLayout_ChildAdded(object? sender, ElementEventArgs e)
    {
        scrollView.ScrollToAsync(flexLayout, ScrollToPosition.End, true);
        // Switching on and then off forces the branch that clears highlights and selectedNames, so
        // any new tile leaves the page in main mode with nothing selected.
        SwitchMode(true);
        SwitchMode(false);
    }

    private void DoRefreshAction()
    {

        // Not awaited, so callers return before the tiles change; the UI work itself runs on the
        // main thread.
        MainThread.InvokeOnMainThreadAsync(() =>
        {

            while (refreshQueue.Count != 0)
            {
                Action action = refreshQueue.Dequeue();
                // An entry with neither name is dequeued and dropped.
                if (action.name != null || action.newName != null)
                {
                    if (action.type == Action.ActionType.Add)
                    {
                        // The new name wins when given, so name "a" with newName "b" makes a tile
                        // labelled "b" that shows b.png.
                        string FILE_NAME = action.name;
                        if (action.newName != null)
                        {
                            FILE_NAME = action.newName;
                        }
                        string PNG_PATH = Path.Combine(GraphData.DATA_FOLDER, FILE_NAME + ".png");

                        Border border = new Border
                        {
                            Stroke = Colors.Gold,
                            StrokeThickness = 4,
                            Padding = new Thickness(8, 8)
                        };
                        border.Margin = new Thickness(8, 8);
                        border.HorizontalOptions = LayoutOptions.Start;
                        border.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                        {
                            CornerRadius = new CornerRadius(10, 10, 10, 10)
                        };
                        Label label = new Label()
                        {
                            Text = FILE_NAME
                        };
                        label.MaximumWidthRequest = 120;
                        label.MaxLines = 1;
                        Image image = new Image();
                        image.WidthRequest = 120;
                        image.HeightRequest = 120;
                        image.Aspect = Aspect.AspectFit;

                        // The bytes are read into memory so the PNG file is not held open, and a
                        // later rename or delete of it does not conflict with the image. The
                        // stream factory hands out a new stream over them each time. A design
                        // without a PNG is shown without a picture.
                        if (File.Exists(PNG_PATH))
                        {
                            byte[] imageBytes = File.ReadAllBytes(PNG_PATH);
                            Util.GCImage(image);
                            image.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
                        }
                        VerticalStackLayout stack = new VerticalStackLayout();
                        stack.HorizontalOptions = LayoutOptions.Center;
                        stack.Add(image);
                        stack.Add(label);
                        border.Content = stack;
                        // The StyleId carries the design name; Update, Delete, selection and
                        // opening all find a tile through it.
                        border.StyleId = FILE_NAME;
                        flexLayout.Add(border);

                        border.GestureRecognizers.Add(borderTapGesture);
                    }

                    if (action.type == Action.ActionType.Update)
                    {
                        // The tile is found by its old name and then relabelled and reloaded from
                        // the new name's PNG; if no tile matches, the entry has no effect.
                        foreach (var item in this.flexLayout.Children)
                        {
                            if (item is Border border && border.StyleId == action.name)
                            {
                                string FILE_NAME = action.name;
                                if (action.newName != null)
                                {
                                    FILE_NAME = action.newName;
                                }
                                string PNG_PATH = Path.Combine(GraphData.DATA_FOLDER, FILE_NAME + ".png");

                                // The cast holds for tiles built by the Add branch, whose content
                                // is always a VerticalStackLayout.
                                foreach (var subItem in (border.Content as VerticalStackLayout).Children)
                                {
                                    // When the new PNG is missing, the image keeps its old
                                    // picture; the else-if then fails its Label test and nothing
                                    // changes for that child.
                                    if (subItem is Image image && File.Exists(PNG_PATH))
                                    {
                                        byte[] imageBytes = File.ReadAllBytes(PNG_PATH);
                                        Util.GCImage(image);
                                        image.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
                                    }
                                    else if (subItem is Label label)
                                    {
                                        label.Text = FILE_NAME;
                                    }
                                }
                                // Later entries must use the new name to reach this tile.
                                border.StyleId = FILE_NAME;
                                // Only the first tile with the matching name is updated.
                                break;
                            }
                        }
                    }

                    if (action.type == Action.ActionType.Delete)
                    {
                        foreach (var item in this.flexLayout.Children)
                        {
                            if (item is Border border && border.StyleId == action.name)
                            {
                                // The loop stops right after the removal, so it does not go on
                                // over the changed collection.
                                this.flexLayout.Remove(border);
                                break;
                            }
                        }
                    }
                }
            }
        });
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Applies entries queued while the page was hidden, such as those added after another page
        // saves a design.
        DoRefreshAction();
    }

    void Refresh()
    {

        // The samples are unpacked only when the folder does not exist, so an existing but empty
        // folder stays empty.
        if (!Directory.Exists(GraphData.DATA_FOLDER))
        {
            Directory.CreateDirectory(GraphData.DATA_FOLDER);
            string ARCHIVE_PATH = "samplesen.tangram";
            if (Util.isCN())
            {
                ARCHIVE_PATH = "samplescn.tangram";
            }
            // Result waits synchronously for the packaged sample archive to open.
            using (var stream = FileSystem.OpenAppPackageFileAsync(ARCHIVE_PATH).Result)
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    archive.ExtractToDirectory(GraphData.DATA_FOLDER);
                }
            }
        }

        if (!Directory.Exists(GraphData.TEMP_FOLDER))
        {
            Directory.CreateDirectory(GraphData.TEMP_FOLDER);
        }

        // Every tile is removed, and the grid is rebuilt from the files on disk.
        while (this.flexLayout.Count > 0)
        {
            this.flexLayout.RemoveAt(0);
        }

        var files = Directory.GetFiles(GraphData.DATA_FOLDER, "*.tangram");

        // The queue keeps this order, so tiles appear sorted by name under the current culture.
        Array.Sort(files, StringComparer.CurrentCulture);
        // Pending entries are dropped because the full rebuild already covers them.
        refreshQueue.Clear();
        foreach (var file in files)
        {
            string FILE_NAME = Path.GetFileNameWithoutExtension(file);

            Action action = new Action
            {
                type = Action.ActionType.Add,
                name = FILE_NAME,
                newName = null,
            };
            refreshQueue.Enqueue(action);
        }

        this.DoRefreshAction();
    }

    void SwitchMode(bool selectMode)
    {
        if (selectMode == true)
        {
            mainToolbar.IsVisible = false;
            selectToolbar.IsVisible = true;
            isSelectMode = true;
        }
        else
        {
            mainToolbar.IsVisible = true;
            selectToolbar.IsVisible = false;
            // Highlights and names are cleared only when leaving select mode; calling with false
            // while already in main mode only sets the toolbars.
            if (isSelectMode == true)
            {
                foreach (var item in this.flexLayout.Children)
                {
                    (item as Border).BackgroundColor = Colors.Transparent;
                }
                this.selectedNames.Clear();
                isSelectMode = false;
            }
        }
    }

    async void OnNewClicked(object sender, EventArgs e)
    {
        // Null opens the creation page without an existing design.
        await Navigation.PushAsync(new CreationPage(null), true);
    }

    void OnBorderTapped(object? sender, TappedEventArgs e)
    {
        var border = sender as Border;
        if (isSelectMode == true)
        {
            if (selectedNames.Contains(border.StyleId))
            {
                border.BackgroundColor = Colors.Transparent;
                selectedNames.Remove(border.StyleId);
            }
            else
            {
                // A half-transparent yellow background marks a selected tile; a second tap on it
                // removes the mark and the name.
                border.BackgroundColor = Colors.Yellow.WithAlpha(0.5f);
                selectedNames.Add(border.StyleId);
            }
        }
        else
        {
            // Not awaited; the tile's StyleId tells the creation page which design to open.
            Navigation.PushAsync(new CreationPage(border.StyleId), true);
        }
    }

    async void OnSelectClicked(object sender, EventArgs e)
    {
        SwitchMode(true);
    }

    async void OnUserClicked(object sender, EventArgs e)
    {
        Navigation.PushAsync(new UserViewer());
    }

    async void OnSettingsClicked(object sender, EventArgs e)
    {
    }

    async void OnCheckAllClicked(object sender, EventArgs e)
    {

        if (isSelectMode == true)
        {
            // Cleared first, so adding every tile below leaves each name in the list once.
            selectedNames.Clear();
            foreach (var item in this.flexLayout.Children)
            {
                (item as Border).BackgroundColor = Colors.Yellow.WithAlpha(0.5f);
                selectedNames.Add((item as Border).StyleId);
            }
        }
    }

    async void OnUnCheckAllClicked(object sender, EventArgs e)
    {

        if (isSelectMode == true)
        {
            foreach (var item in this.flexLayout.Children)
            {
                (item as Border).BackgroundColor = Colors.Transparent;
            }
            this.selectedNames.Clear();
        }
    }

    /// <summary>
    /// Each .tangram entry in the picked archive is extracted under a fresh name from
    /// Util.GenerateTangramFileName into the temp folder and parsed with GraphData.fromJson. Only
    /// entries that parse are copied into the data folder and queued as tiles. count tracks the
    /// designs that were copied and drives the messages below.
    /// </summary>
    async void OnImportClicked(object sender, EventArgs e)
    {
        // Cleared so that only this import's tiles are added when the queue is drained.
        refreshQueue.Clear();
        int count = 0;
        bool failed = false;

        try
        {
            var result = await FilePicker.Default.PickAsync();
            if (result == null)
            {
                return;
            }
            using var stream = await result.OpenReadAsync();
            // The limit is 100 × 1024 × 1024 = 104,857,600 bytes; a larger file goes to the
            // failure path with count still 0.
            if (stream.Length > 1024 * 1024 * 100)    // Limit: 100M
            {
                throw new Exception("file too large");
            }
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // originalFileName->prefixFileName
                Dictionary<string, string> nameMap = new Dictionary<string, string>();
                Exception failure = null;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Name.EndsWith(".tangram"))
                    {
                        // Removing the last 8 characters strips ".tangram", so "Star.tangram"
                        // becomes "Star" before a new name is made from it.
                        string prefixFileName = Util.GenerateTangramFileName(entry.Name.Remove(entry.Name.Length - 8));
                        string tempPath = Path.Combine(GraphData.TEMP_FOLDER, prefixFileName + ".tangram");
                        // Overwriting lets a temp copy left by an earlier run be replaced.
                        entry.ExtractToFile(tempPath, true);
                        try
                        {
                            FileStream fs = File.OpenRead(tempPath);
                            byte[] bytes = new byte[fs.Length];
                            fs.Read(bytes, 0, (int)fs.Length);
                            fs.Close();
                            String fileContent = System.Text.Encoding.UTF8.GetString(bytes);
                            GraphData? g = GraphData.fromJson(fileContent);
                            // A null result counts as an unreadable design.
                            if (g == null)
                            {
                                throw new Exception(Util.LOC("Invalid format."));
                            }
                        }
                        catch (Exception exc)
                        {
                            // The failure is stored and the loop stops, so designs after the bad
                            // entry are skipped while those already copied are kept.
                            failure = new Exception(Util.LOC("Error"), exc);
                            break;
                        }
                        String RealFilePath = Path.Combine(GraphData.DATA_FOLDER, prefixFileName + ".tangram");
                        // Without the overwrite flag this throws if the target already exists;
                        // that exception goes to the outer catch and skips the thumbnail pass.
                        entry.ExtractToFile(RealFilePath);
                        count += 1;
                        // Records which PNG entry belongs to the copied design, so the second
                        // pass can store it under the matching name. An entry name that appears
                        // twice makes Add throw, and the import then ends as a failure.
                        nameMap.Add(entry.Name.Remove(entry.Name.Length - 8) + ".png", prefixFileName + ".png");
                        Action action = new Action
                        {
                            type = Action.ActionType.Add,
                            name = prefixFileName,
                            newName = null
                        };
                        refreshQueue.Enqueue(action);
                    }
                }

                // Second pass: the thumbnails of the copied designs are stored under the mapped
                // names, also when a later design failed the check, so that those are shown.
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Matching is on entry.Name, the file name without its folder inside the
                    // archive.
                    if (nameMap.Keys.Contains(entry.Name))
                    {
                        String RealFilePath = Path.Combine(GraphData.DATA_FOLDER, nameMap[entry.Name]);
                        entry.ExtractToFile(RealFilePath, true);
                    }
                }
                if (failure != null)
                {
                    // Thrown only after the thumbnails are stored, so it still reaches the catch
                    // below.
                    throw failure;
                }
            }
        }
        catch (Exception)
        {
            // Any exception along the way lands here; count still holds the number of designs
            // copied before it.
            failed = true;
        }

        if (failed)
        {
            // The message joins the parts, so two copied designs read "Invalid format." then "2"
            // then " files are imported."
            await DisplayAlert(Util.LOC("Error"), Util.LOC("Invalid format.") + count.ToString() + Util.LOC(" files are imported."), Util.LOC("OK"));
            // The queue holds Add entries only for copied designs, so it is drained only when
            // there are some.
            if (count > 0)
            {
                this.DoRefreshAction();
            }
            return;
        }

        if (count > 0)
        {
            await DisplayAlert(Util.LOC("Info"), count.ToString() + Util.LOC(" files are imported."), Util.LOC("OK"));
            this.DoRefreshAction();
        }
        else
        {
            // Reached when the archive held no .tangram entry.
            await DisplayAlert(Util.LOC("Error"), Util.LOC("Invalid format."), Util.LOC("OK"));
        }
    }

    /// <summary>
    /// The selected designs' .tangram files, and their PNGs where present, are packed into one
    /// archive in the temp folder, which is then handed to the system share sheet.
    /// </summary>
    async void OnExportClicked(object sender, EventArgs e)
    {
        if (this.selectedNames.Count == 0)
        {
            await DisplayAlert(Util.LOC("Info"), Util.LOC("There're no selected files to export."), Util.LOC("OK"));
            return;
        }
        else
        {
            string ARCHIVE_PREFIX = "Tangram_";
            // The name comes from the local time to the second; File.Create replaces an existing
            // file of the same name.
            String archiveName = ARCHIVE_PREFIX + DateTime.Now.ToLocalTime().ToString("yyyyMMddHHmmss") + ".tangram";
            using (FileStream fileStream = File.Create(Path.Combine(GraphData.TEMP_FOLDER, archiveName)))
            {
                fileStream.SetLength(0);

                using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
                {
                    foreach (var name in this.selectedNames)
                    {
                        string jsonFilePath = Path.Combine(GraphData.DATA_FOLDER, name + ".tangram");
                        archive.CreateEntryFromFile(jsonFilePath, name + ".tangram");
                        string pngFilePath = Path.Combine(GraphData.DATA_FOLDER, name + ".png");
                        if (File.Exists(pngFilePath))
                        {
                            archive.CreateEntryFromFile(pngFilePath, name + ".png");
                        }
                        // Set once, on the first selected design, because later passes find it
                        // already filled.
                        if (archive.Comment == null || archive.Comment == "")
                        {
                            archive.Comment = "com.tormetro.tangram";
                        }
                    }
                }
            }
            // The alert is awaited, so the share sheet opens only after it is closed.
            await DisplayAlert(Util.LOC("Info"), this.selectedNames.Count.ToString() + Util.LOC(" files are packed. Share or save the package."), Util.LOC("OK"));
            string shareFilePath = Path.Combine(GraphData.TEMP_FOLDER, archiveName);
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = Path.GetFileNameWithoutExtension(shareFilePath),
                File = new ShareFile(shareFilePath)
            });
            // Select mode ends only after the share request returns, which also clears the
            // selection.
            this.SwitchMode(false);
        }
    }

    async void OnDeleteClicked(object sender, EventArgs e)
    {
        if (this.selectedNames.Count == 0)
        {
            await DisplayAlert(Util.LOC("Info"), Util.LOC("There're no selected files to delete."), Util.LOC("OK"));
            return;
        }
        else
        {
            bool yesNo = await DisplayAlert(Util.LOC("Confirmation"), this.selectedNames.Count.ToString() + Util.LOC(" files will be deleted."), Util.LOC("Confirm"), Util.LOC("Cancel"));
            if (yesNo == true)
            {
                // Cleared so that only Delete entries from this batch are applied.
                refreshQueue.Clear();
                int count = 0;
                foreach (var name in this.selectedNames)
                {
                    string jsonFilePath = Path.Combine(GraphData.DATA_FOLDER, name + ".tangram");
                    string svgFilePath = Path.Combine(GraphData.DATA_FOLDER, name + ".svg");
                    string svgBlackFilePath = Path.Combine(GraphData.DATA_FOLDER, name + ".black.svg");
                    string pngFilePath = Path.Combine(GraphData.DATA_FOLDER, name + ".png");
                    try
                    {
                        // File.Delete does not throw for a missing file, so count includes names
                        // whose .tangram file was already gone.
                        File.Delete(jsonFilePath);
                        count += 1;
                    }
                    catch { }
                    // Each companion file has its own try, so one failure does not stop the others
                    // from being deleted.
                    try
                    {
                        File.Delete(svgFilePath);
                    }
                    catch { }
                    try
                    {
                        File.Delete(svgBlackFilePath);
                    }
                    catch { }
                    try
                    {
                        File.Delete(pngFilePath);
                    }
                    catch { }
                    // A Delete entry is queued for every selected name, even when its files could
                    // not be removed, so its tile disappears.
                    Action action = new Action
                    {
                        type = Action.ActionType.Delete,
                        name = name,
                        newName = null
                    };
                    refreshQueue.Enqueue(action);
                }
                await DisplayAlert(Util.LOC("Info"), count.ToString() + Util.LOC(" files are deleted."), Util.LOC("OK"));
                // The tiles are removed before SwitchMode clears selectedNames; the loop above
                // must finish with the names before they are cleared.
                this.DoRefreshAction();
                this.SwitchMode(false);
            }
        }
    }
    async void OnFlexLayoutClicked(object sender, EventArgs e)
    {
        // A tap on the grid outside a tile leaves select mode.
        this.SwitchMode(false);
    }
}
