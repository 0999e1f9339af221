/*
 * Starts App Center analytics and crash reporting when this activity is created. It is not the
 * launcher entry, and it is not recreated on screen size or orientation changes.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Android.Content;

namespace SmartDS.Droid
{
    [Activity(Label = "SmartDS"
            , Icon = "@mipmap/icon"
            , Theme = "@style/MainTheme"
            , MainLauncher = false
            , ConfigurationChanges = ConfigChanges.ScreenSize
                | ConfigChanges.Orientation)]
    public class MainActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Analytics and Crashes are the only services registered.
            AppCenter.Start("YOUR_APPCENTER_APP_SECRET",
                   typeof(Analytics), typeof(Crashes));

            base.OnCreate(savedInstanceState);
        }

    }
}
