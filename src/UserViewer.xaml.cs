/*
 * Shows the user's license state and opens help, privacy and license-agreement pages in a WebView,
 * with every label text passed through Util.LOC. The constructor labels the controls, hides the
 * subscription, purchase and restore panels, then calls UpdateUI. UpdateUI reads the license state
 * from the Android License class and shows the user name and message. The static ActiveInstance
 * field holds the last page constructed.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Tangram
{
    public partial class UserViewer : ContentPage
    {
        /// <summary>
        /// Overwritten by each new UserViewer in its constructor and never cleared here, so it
        /// refers to the newest page even after that page is dismissed.
        /// </summary>
        public static UserViewer ActiveInstance;

        public UserViewer()
        {
            InitializeComponent();
            // Set after InitializeComponent, so the named controls already exist when this
            // instance becomes reachable.
            ActiveInstance = this;
            NavigationPage.SetBackButtonTitle(this, Util.LOC("Back"));
            Title = Util.LOC("User Settings");
            labelMySubscription.Text = Util.LOC("My Subscription");
            labelAppInfo.Text = Util.LOC("App Info");
            notSubscribedLabel.Text = Util.LOC("Not Subscribed");
            validLabel.Text = Util.LOC("Valid");
            btnPurchaseProduct1.Text = Util.LOC("Purchase");
            btnPurchaseProduct2.Text = Util.LOC("Purchase");
            btnPurchaseProduct3.Text = Util.LOC("Purchase");
            btnRestore.Text = Util.LOC("Restore");
            labelRestore.Text = Util.LOC("If you had a purchase and you reinstalled the app, click restore.");
            btnHelp.Text = Util.LOC("Help");
            btnPrivacy.Text = Util.LOC("Privacy Policy");
            btnEULA.Text = Util.LOC("End User License Agreement");
            // These panels start hidden, and nothing in UpdateUI makes them visible again.
            notSubscribedLabel.IsVisible = false;
            mySubscriptionPanel.IsVisible = false;
            product1Panel.IsVisible = false;
            product2Panel.IsVisible = false;
            product3Panel.IsVisible = false;
            restorePanel.IsVisible = false;
            UpdateUI();
        }

        public void UpdateUI()
        {
            // The user name and error message are read only after ValidateLicense returns.
            bool isValid = global::Tangram.Platforms.Android.License.ValidateLicense();
            // A null or empty user name is shown as a fixed placeholder instead of a blank label.
            licenseUserName.Text = string.IsNullOrEmpty(global::Tangram.Platforms.Android.License.License_UserName) ? "无" : global::Tangram.Platforms.Android.License.License_UserName;
            licenseInfo.Text = global::Tangram.Platforms.Android.License.ErrorMessage;
            // The message text is set in both cases; only its colour differs, green when valid and
            // red otherwise.
            if (isValid)
            {
                licenseInfo.TextColor = Colors.Green;
                return;
            }
            licenseInfo.TextColor = Colors.Red;
        }

        private void LoadProducts()
        {
        }

        public void RefreshPurchaseState()
        {
            // Delegates directly, so refreshing has the same effect as a product-data
            // notification.
            ProductsDataReady();
        }

        public void ProductsDataReady()
        {
        }

        private void Dismiss_Clicked(object sender, EventArgs e)
        {
            // The pop is not awaited, so the handler returns before the page has closed.
            Navigation.PopModalAsync();
        }

        private void Restore_Clicked(object sender, EventArgs e)
        {
        }

        private void PurchaseProduct1_Clicked(object sender, EventArgs e)
        {
        }

        private void PurchaseProduct2_Clicked(object sender, EventArgs e)
        {
        }

        private void PurchaseProduct3_Clicked(object sender, EventArgs e)
        {
        }

        private void manageSubscriptionButton_Clicked(object sender, EventArgs e)
        {
        }

        private void Help_Clicked(object sender, EventArgs e)
        {
            // Util.isCN chooses which of the two help addresses is loaded.
            Navigation.PushAsync(new WebView(Util.LOC("Help"), Util.isCN() ? "https://www.cn-site.example/tangram/help.html" : "https://www.global-site.example/tangram/help.html"));
        }

        private void Privacy_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new WebView(Util.LOC("Privacy Policy"), Util.isCN() ? "https://www.cn-site.example/tangram/privacy.html" : "https://www.global-site.example/tangram/privacy.html"));
        }

        private void EULA_Clicked(object sender, EventArgs e)
        {
            // Unlike help and privacy, this page loads the same address whatever Util.isCN
            // returns.
            Navigation.PushAsync(new WebView(Util.LOC("End User License Agreement"), "https://www.cn-site.example/tangram/eula.html"));
        }

        private void WXLogin_Clicked(object sender, EventArgs e)
        {
            // Sends "Register" before "Purchase" to whatever subscribers are listening, then
            // registers this page for "LoginSuccess", once however often the button is tapped.
            MessagingCenter.Send<object>(new object(), "Register");
            MessagingCenter.Send<object>(new object(), "Purchase");
            MessagingCenter.Unsubscribe<object, string>(this, "LoginSuccess");
            // The null final argument sets no sender filter, so a LoginSuccess message from any
            // sender reaches this handler.
            MessagingCenter.Subscribe<object, string>(this, "LoginSuccess", (source, result) =>
            {
            }, null);
        }
    }
}
