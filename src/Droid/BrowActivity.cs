/*
 * Handles links that use the smartds scheme by copying the account part of the link into the
 * shared settings and then opening the splash screen. The activity keeps no history entry, so it
 * is not left on the back stack after it hands over.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using SmartDS.Helpers;

namespace SmartDS.Droid
{
    [Activity(NoHistory = true)]
    [IntentFilter(new[] { Intent.ActionView },
                       Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
                       DataScheme = "smartds")]
    public class BrowActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            //从URL取得
            SetTempData(Intent.Data);

            //启动启动界面
            Intent intent = new Intent(this, typeof(SplashActivity));
            intent.SetFlags(ActivityFlags.NewTask);
            StartActivity(intent);
        }

        private void SetTempData(Android.Net.Uri uri)
        {
            //解析URI只接受一种URI Scheme
            //smartds://caseid/CaseNo
            //smartds://phonenum/MobilePhoneNumber
            if (uri.Scheme != "smartds")
            {
                // Any other scheme leaves the settings untouched, but the splash screen still
                // opens.
                return;
            }

            //hostname
            var host = uri.Host;
            switch (host)
            {
                case "caseid":
                    if (uri.Path != null && uri.Path.Length > 2)
                    {
                        Settings.Current.Account = uri.Path.Substring(1);
                    }
                    break;
                case "phonenum":
                    if (uri.Path != null && uri.Path.Length > 2)
                    {
                        Settings.Current.Account = uri.Path.Substring(1);
                    }
                    break;
            }
        }
    }
}
