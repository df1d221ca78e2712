/*
 * Builds the MAUI app with App as root and the two OpenSans fonts under their aliases. It also
 * adds the FreakyControls handlers and sets up that library's SkiaSharp support before Build.
 */
namespace Tangram;
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using System.IO.Compression;
using VectSharp;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			})
			.ConfigureMauiHandlers(handlers =>
			{
				Maui.FreakyControls.Extensions.Extensions.AddFreakyHandlers(handlers);
			});
			Maui.FreakyControls.Extensions.Extensions.InitSkiaSharp(builder);
		return builder.Build();
    }
}
