/*
 * Shows a PNG rendered from the saved SVG for one name, with switches choosing the color or black
 * SVG and a content-fitted or fixed canvas. Each switch handler renders into the temp folder
 * through SavePng, reads the file into memory and shows those bytes. Turning both switches on in
 * the constructor raises their Toggled handlers when they start off: the color handler renders
 * first while fitSwitch is still off, then the fit handler renders again with both on. The share
 * action sends whichever PNG was last written.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using SkiaSharp;
using SkiaSharp.Extended.Svg;

namespace Tangram;

public partial class ImageViewer : ContentPage
{
	/// <summary>
	/// Keys both the SVG file names and the temp PNG name.
	/// </summary>
	string name;
	public ImageViewer(string name)
    {
        InitializeComponent();
		this.name = name;
		Title = name;

		colorSwitchImage.Source = ImageSource.FromFile("paintpalette.png");
		fitSwitchImage.Source = ImageSource.FromFile("photo.png");

		colorSwitch.IsToggled = true;
		fitSwitch.IsToggled = true;
	}

	protected override void OnSizeAllocated(double width, double height)
	{
		base.OnSizeAllocated(width, height);
		image.WidthRequest = width; image.HeightRequest = height;
	}

    /// <summary>
    /// Renders at 4x: with fit and a 100x50 view box the bitmap is 400x200 and the picture lands at
    /// (400/8-50, 200/8-25) = (0, 0); without fit a 5120 bitmap is 1280 units wide after scaling,
    /// so the picture is centred at 640 minus half its size.
    /// </summary>
    public static void SavePng(string name, bool color, bool fit, bool transparent, string pngFilePath)
    {
        string svgFileName = Path.Combine(GraphData.DATA_FOLDER, name + ".svg");
		if (!color) { svgFileName = Path.Combine(GraphData.DATA_FOLDER, name + ".black.svg"); }

		var svg = new SKSvg();
        var picture = svg.Load(svgFileName);
        SKBitmap bitmap;
        if (fit)
        {
            // An empty view box gives a 1280 square, and nothing is drawn on it.
            if (svg.ViewBox.Size.Width > 0 && svg.ViewBox.Size.Height > 0)
                bitmap = new SKBitmap((int)(svg.ViewBox.Size.Width*4), (int)(svg.ViewBox.Size.Height*4), false);
            else bitmap = new SKBitmap(1280, 1280, false);
        }
        else bitmap = new SKBitmap(5120, 5120, false);
        using (var canvas = new SKCanvas(bitmap))
        {
            // After scaling, bitmap.Width/8 is half the width in SVG units.
            canvas.Scale(4);
            if(!transparent)
                canvas.DrawColor(SKColors.White, SKBlendMode.Src);

            if (svg.ViewBox.Size.Width > 0)
                if (svg.ViewBox.Size.Height > 0)
                    canvas.DrawPicture(picture, new SKPoint(bitmap.Width / 8 - svg.ViewBox.Size.Width/2, bitmap.Height / 8 - svg.ViewBox.Size.Height/ 2));
        }

        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
		File.WriteAllBytes(pngFilePath, data.ToArray());
        bitmap.Dispose();
	}

	void DownloadImage(object sender, EventArgs e)
	{
		// Shares the file as last rendered; it does not render again.
		string pngFilePath = Path.Combine(GraphData.TEMP_FOLDER, name+".png");
		Share.Default.RequestAsync(new ShareFileRequest
		{
			Title = Path.GetFileNameWithoutExtension(pngFilePath),
			File = new ShareFile(pngFilePath)
		});
	}

	private void colorSwitch_Toggled(object sender, ToggledEventArgs e)
	{
		string pngFilePath = Path.Combine(GraphData.TEMP_FOLDER, name + ".png");
        SavePng(name, e.Value, fitSwitch.IsToggled, false, pngFilePath);
        // The bytes are copied into memory, so the next render can overwrite the same file while
        // this image still shows; each load of the image gets a new stream over them.
        byte[] imageBytes = File.ReadAllBytes(pngFilePath);
        Util.GCImage(image);
		image.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
        image.Unloaded += Image_Unloaded;
    }

	private void fitSwitch_Toggled(object sender, ToggledEventArgs e)
	{
        string pngFilePath = Path.Combine(GraphData.TEMP_FOLDER, name + ".png");
        // Same steps as the color handler, but the fit choice comes from the event and color from
        // the other switch.
        SavePng(name, colorSwitch.IsToggled, e.Value, false, pngFilePath);
        byte[] imageBytes = File.ReadAllBytes(pngFilePath);
        Util.GCImage(image);
        image.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
        image.Unloaded += Image_Unloaded;
    }

    private void Image_Unloaded(object? sender, EventArgs e)
    {
    }
}
