/*
 * Page showing the given URL in its web view under the given title.
 */
namespace Tangram;

public partial class WebView : ContentPage
{
	public WebView(string title, string url)
	{
        InitializeComponent();
        Title = title;
        webView.Source = url;
    }
}
