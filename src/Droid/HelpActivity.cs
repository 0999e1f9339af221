/*
 * Shows a fixed help page in a web view under a title-less portrait layout, with a back control
 * that closes the screen.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace SmartDS.Droid
{
    [Activity(Label = "HelpActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class HelpActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.helpLayout);

            var webview = this.FindViewById<WebView>(Resource.Id.workflowView);

            //通过webview访问页面
            webview.LoadUrl("https://help.example/flow.html");


        }
        [Java.Interop.Export("OnLinearLayoutBackClicked")]
        public void OnLinearLayoutBackClicked(View view)
        {
            // Finish closes only this screen and returns to whatever lies below it in the back
            // stack.
            Finish();
        }
    }
}
