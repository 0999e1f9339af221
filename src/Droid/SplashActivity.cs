/*
 * Splash screen that decides which screen opens first. OnCreate starts a server ping on a
 * background task and only logs what it returns. OnResume fetches server info on another
 * background task. It opens the update screen when that call throws, when Android2bVer is blank,
 * or when the installed version is older. Otherwise it opens login when the saved token is blank
 * or expired, and the customer screen when the token is still valid.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Widget;
using Java.Security;
using Java.Security.Cert;
using Javax.Net.Ssl;
using Microsoft.AppCenter;
using Refit;
using SmartDS.Helpers;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace SmartDS.Droid
{
    /// <summary>
    /// NoHistory keeps this activity off the back stack, so leaving the next screen does not return
    /// here.
    /// </summary>
    [Activity(Theme = "@style/Theme.Splash", MainLauncher = true, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait,NoHistory =true)]
    public class SplashActivity : Android.Support.V7.App.AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The ping is not awaited, so OnCreate goes on at once; success, a null reply and an
            // exception all just write a log line.
            Task.Run(async () => {
                try
                {
                    Android.Util.Log.Info("=====", string.Format("Ping!at:{0}",DateTime.Now));
                    var pang = await RestAPI.Core.Ping();
                    if (pang != null)
                    {
                        Android.Util.Log.Info("=====", string.Format("Pang!at:{0}",pang.Time));
                    }
                    else
                    {
                        Android.Util.Log.Info("=====", string.Format(" No Pang..at:{0}", DateTime.Now));
                    }
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Info("=====", string.Format(" No Pang..at:{0},because：{1}", DateTime.Now,ex.Message));
                }
                
            });

            base.OnCreate(savedInstanceState);
        }

        protected override void OnResume()
        {
            base.OnResume();
            Task.Run(async () =>
            {
                SmartDS.ApiModels.ServerInfoResult serverInfo = null;

                try
                {
                    serverInfo = await RestAPI.Core.GetServerInfo();
                }
                catch
                {
                    StartActivity(new Intent(Android.App.Application.Context, typeof(UpdateActivity)));
                    return;
                }





                // A blank required version cannot be compared, so it is handled like a failed
                // fetch.
                if (serverInfo.Android2bVer.IsNullOrWhiteSpace())
                {
                    StartActivity(new Intent(Android.App.Application.Context, typeof(UpdateActivity)));
                    return;
                }

                var verServer = serverInfo.Android2bVer.ToVersion();
                var verClient = PackageManager.GetPackageInfo(this.PackageName, 0).VersionName.ToVersion();
                // Version compares component by component: installed "1.2.0" against server
                // "1.10.0" is older, so the update screen opens.
                if (verClient < verServer)
                {
                    StartActivity(new Intent(Android.App.Application.Context, typeof(UpdateActivity)));
                    return;
                }


                // The session counts only when a token is present and its expiry is still later
                // than now.
                var ok = !Settings.Current.JWToken.IsNullOrWhiteSpace() && Settings.Current.ExpiresIn > DateTime.Now;

                if (!ok)
                {
                    StartActivity(new Intent(Android.App.Application.Context, typeof(LoginActivity)));
                }
                else
                {
                    StartActivity(new Intent(Android.App.Application.Context, typeof(CustomerActivity)));
                }
            });

        }

        /// <summary>
        /// The empty override makes the back button do nothing on the splash screen.
        /// </summary>
        public override void OnBackPressed() { }
    }
}
