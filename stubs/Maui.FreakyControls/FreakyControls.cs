// Stand-in for Maui.FreakyControls: the two calls MauiProgram makes. No page uses its controls, so
// there is nothing for them to register.
namespace Maui.FreakyControls.Extensions
{
    public static class Extensions
    {
        public static void AddFreakyHandlers(this IMauiHandlersCollection handlers)
        {
        }

        public static MauiAppBuilder InitSkiaSharp(this MauiAppBuilder builder)
        {
            return builder;
        }
    }
}
