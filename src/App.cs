namespace Tangram;

/// <summary>
/// The app that MauiProgram registers: one window whose navigation starts at the main page, which
/// pushes the other pages.
/// </summary>
public class App : Application
{
	protected override Window CreateWindow(IActivationState activationState)
	{
		return new Window(new NavigationPage(new MainPage()));
	}
}
