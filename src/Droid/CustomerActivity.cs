/*
 * Main screen after login, which lists the customer's evidence records, measures network quality
 * through the Agora engine and controls entry to the video room. OnResume starts a version check
 * and a list refresh on background tasks, and each UI change is posted back with RunOnUiThread.
 * The shared flag expired starts true and only GetVersion clears it, while signalQuality is
 * written by the quality callback and read by the room button. The room button stays disabled
 * until Refresh has finished once, on either its data path or its no-data path.
 */
using Android.App;
using Android.Widget;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Views;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using SmartDS.Models;
using SmartDS.Helpers;
using System.Linq;
using DT.Xamarin.Agora;
using Xamarin.Essentials;
using Android.Content.PM;
using Android.Content;
using Android;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Graphics;
using static Android.Graphics.BitmapFactory;
using Android.Webkit;
using Android.Graphics.Drawables;
using Android.Content.Res;
using Mapster;

namespace SmartDS.Droid
{
    [Activity(Label = "CustomerActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class CustomerActivity : Activity
    {
        private SwipeRefreshLayout refreshLayout;
        private IEnumerable<EviModel> eviList;
        private ListView listView;


        private Button btn_room;
        private Button btn_logout;
        private ProgressBar bar;

        private TextView textviewSignal;
        /// <summary>
        /// Holds the latest last-mile quality from the engine; it stays 0 until the first callback,
        /// and 0 passes the room check.
        /// </summary>
        private int signalQuality;

        protected RtcEngine AgoraEngine;
        protected AgoraQualityHandler AgoraHandler;


        /// <summary>
        /// Starts true, so the room is refused until GetVersion has confirmed that the installed
        /// version is at least the server's.
        /// </summary>
        private bool expired = true;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState); 

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.customerLayout); 

            bar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            btn_logout = FindViewById<Button>(Resource.Id.btnLogout);
            btn_room = FindViewById<Button>(Resource.Id.btnGoRoom);
            btn_room.Enabled = false;//默认置灰，这样有错误的时候无法进入视频通话
            textviewSignal = FindViewById<TextView>(Resource.Id.textViewSignal);

            AgoraHandler = new AgoraQualityHandler(this);

            AgoraEngine = RtcEngine.Create(BaseContext, "YOUR_AGORA_APP_ID", AgoraHandler);
            AgoraEngine.EnableWebSdkInteroperability(true);
            // Starts the last-mile probe, whose results arrive through AgoraHandler in
            // OnLastmileQuality.
            AgoraEngine.EnableLastmileTest();

            refreshLayout = FindViewById<SwipeRefreshLayout>(Resource.Id.swipeRefreshLayout);
            refreshLayout.SetColorSchemeResources(Resource.Color.togo_blue, Resource.Color.material_blue_grey_950);
            // Pull-to-refresh awaits the full reload before hiding the spinner, so the indicator
            // covers the whole fetch.
            refreshLayout.Refresh += async (s, e) =>
            {
                await this.Refresh();
                refreshLayout.Refreshing = false;
            };

            listView = FindViewById<ListView>(Resource.Id.listView);
            listView.ItemClick += (s, e) =>
            {
                // The clicked position indexes eviList, the same sequence the adapter was built
                // from in Refresh.
                var evi = eviList.ToList()[e.Position];
                //打开必要的界面
                if (evi.AttachmentPath.IsNullOrWhiteSpace())
                {
                    // A record without an attachment path has no document yet, so a toast is shown
                    // instead of opening the viewer.
                    RunOnUiThread(() =>
                    {
                        var toast = Toast.MakeText(this, "电子单据尚未生成，请稍后再试", ToastLength.Long);
                        toast.SetGravity(GravityFlags.Center, 0, 0);
                        toast.ShowVeryShortly();
                    });
                }
                else
                {
                    Intent intent = new Intent(this, typeof(ClaimFormActivity));
                    intent.SetFlags(ActivityFlags.NewTask);
                    // The viewer receives the attachment path under the "url" extra.
                    intent.PutExtra("url", evi.AttachmentPath);
                    StartActivity(intent);
                }
            };

            //处理权限的问题
            var permissions = new[]{
 Manifest.Permission.Camera,
 Manifest.Permission.WriteExternalStorage,
Manifest.Permission.RecordAudio,
Manifest.Permission.ModifyAudioSettings,
Manifest.Permission.Internet,
Manifest.Permission.AccessWifiState,
Manifest.Permission.AccessNetworkState,
Manifest.Permission.AccessFineLocation,
Manifest.Permission.AccessCoarseLocation,
Manifest.Permission.BatteryStats };

            var requestCode = 0;
            // All ten permissions are requested together if any single one is not yet granted.
            var allGranted = permissions.Select(permission => ContextCompat.CheckSelfPermission(Android.App.Application.Context, permission) == Permission.Granted).All((granted) => granted);

            if (!allGranted)
            {
                ActivityCompat.RequestPermissions(
                           this, permissions, requestCode);
            }

        }

        protected override void OnResume()
        {
            base.OnResume();

            // The version check and the list refresh run concurrently on thread-pool threads, and
            // neither waits for the other.
            Task.Run(async () =>
            {
                await GetVersion();
            });

            Task.Run(async () =>
            {
                await Refresh();
            });
        }

        [Java.Interop.Export("OnBtnLogoutClicked")]
        public void OnBtnLogoutClicked(View view)
        {
            // Clearing the token and the account means the login field starts empty next time.
            Settings.Current.JWToken = string.Empty;
            Settings.Current.Account = string.Empty;

            Intent intent = new Intent(this, typeof(LoginActivity));
            // ClearTop removes the activities above an existing login screen in the task.
            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
            StartActivity(intent);

        }

        [Java.Interop.Export("OnBtnGoRoomClicked")]
        public void OnBtnGoRoomClicked(View view)
        {
            //检查网络质量
            if (signalQuality > 3)
            {
                // Quality values above 3, the orange-to-red range in OnLastmileQuality, block the
                // call, while 0 through 3 pass.
                RunOnUiThread(() =>
                {
                    var toast = Toast.MakeText(this, "当前网络环境太差，不能进行视频通话", ToastLength.Long);
                    toast.SetGravity(GravityFlags.Center, 0, 0);
                    toast.Show();
                });
            }
            else
            {
                Task.Run(async () =>
                {
                    // The version is checked again at click time, so an update published after
                    // this screen opened still blocks entry.
                    await GetVersion();
                    if (expired)
                    {
                        RunOnUiThread(() =>
                        {
                            var toast = Toast.MakeText(this, "应用版本太低，请重启升级应用。", ToastLength.Long);
                            toast.SetGravity(GravityFlags.Center, 0, 0);
                            toast.ShowVeryShortly();
                        });
                        return;
                    }

                    //检查电量
                    var level = Battery.ChargeLevel;
                    // Only a level between 0 and 40 percent asks for confirmation: 0.25 shows the
                    // dialog, 0.5 opens the room directly, and a level of exactly 0 also opens it
                    // directly.
                    if (level < 0.4 && level > 0)
                    {
                        RunOnUiThread(() =>
                       {
                           var alert = new AlertDialog.Builder(this);
                           alert.SetTitle("电量不足");
                           alert.SetMessage("您的电量可能不足以支持完整的视频通话，确定要继续吗？");
                           // Cancel only closes the dialog and stays on this screen.
                           alert.SetNegativeButton("取消", (_s, _e) =>
                           {
                           });
                           alert.SetPositiveButton("继续", (_s, _e) =>
                           {
                               Intent intent = new Intent(this, typeof(RoomActivity));
                               intent.SetFlags(ActivityFlags.NewTask);
                               StartActivity(intent);
                           });
                           alert.Create().Show();
                       });
                    }
                    else
                    {
                        Intent intent = new Intent(this, typeof(RoomActivity));
                        intent.SetFlags(ActivityFlags.NewTask);
                        StartActivity(intent);
                    }

                });
            }
        }

        [Java.Interop.Export("OnWorkflowClicked")]
        public void OnWorkflowClicked(View view)
        {
            Intent intent = new Intent(this, typeof(HelpActivity));
            intent.SetFlags(ActivityFlags.NewTask);
            StartActivity(intent);
        }

        /// <summary>
        /// Shows the progress bar, fetches the records, and then switches between the no-data image
        /// and the list. A failed fetch shows a network toast and then falls through to the no-data
        /// path with evis still null.
        /// </summary>
        async Task Refresh()
        {
            RunOnUiThread(() =>
            {
                bar.Visibility = ViewStates.Visible;
            });

            IEnumerable<SmartDS.ApiModels.EviResult> evis = null;
            try
            {
                evis = await RestAPI.Core.GetEvis();
            }
            catch
            {
                RunOnUiThread(() =>
                {
                    var toast = Toast.MakeText(this, "网络异常。", ToastLength.Long);
                    toast.SetGravity(GravityFlags.Center, 0, 0);
                    toast.ShowVeryShortly();
                });

            }

            // Both the failed case and the empty case also enable the room button, so a call can
            // start without any records.
            if (evis == null || evis.Count() <= 0)
            {
                RunOnUiThread(() =>
                {
                    FindViewById<ImageView>(Resource.Id.image_nodata).Visibility = ViewStates.Visible;
                    listView.Visibility = ViewStates.Invisible;
                    btn_room.Enabled = true;
                    bar.Visibility = ViewStates.Gone;
                });

                return;
            }

            // Mapster maps each API result to an EviModel, whose added properties supply the row
            // labels.
            eviList = TypeAdapter.Adapt<IEnumerable<EviModel>>(evis);
            // The adapter is rebuilt on every successful refresh, so the list shows exactly the
            // latest fetch.
            RunOnUiThread(() =>
            {
                FindViewById<ImageView>(Resource.Id.image_nodata).Visibility = ViewStates.Invisible;
                listView.Visibility = ViewStates.Visible;
                listView.DividerHeight = 0;
                //绑定到视图显示
                listView.Adapter = new ClaimListAdapter(this, eviList);
                btn_room.Enabled = true;
                bar.Visibility = ViewStates.Gone;
            });
        }

        /// <summary>
        /// Called by AgoraQualityHandler, possibly off the UI thread. It stores the value first and
        /// then recolours the signal label on the UI thread, from green for 1 to red for 6, with
        /// light grey for any other value.
        /// </summary>
        internal void OnLastmileQuality(int quality)
        {
            signalQuality = quality;
            RunOnUiThread(() =>
            {
                switch (quality)
                {
                    case 1:
                        textviewSignal.SetBackgroundColor(Color.Green);
                        break;
                    case 2:
                        textviewSignal.SetBackgroundColor(Color.GreenYellow);
                        break;
                    case 3:
                        textviewSignal.SetBackgroundColor(Color.Yellow);
                        break;
                    case 4:
                        textviewSignal.SetBackgroundColor(Color.Orange);
                        break;
                    case 5:
                        textviewSignal.SetBackgroundColor(Color.OrangeRed);
                        break;
                    case 6:
                        textviewSignal.SetBackgroundColor(Color.Red);
                        break;
                    default:
                        textviewSignal.SetBackgroundColor(new Color(240, 240, 240));
                        break;
                }
            });

        }

        async Task GetVersion()
        {
            SmartDS.ApiModels.ServerInfoResult result = null;
            try
            {
                result = await RestAPI.Core.GetServerInfo();
            }
            catch
            {
                expired = true;
                return;
            }

            if (result.Android2bVer.IsNullOrWhiteSpace())
            {
                expired = true;
                return;
            }

            //1.0.7.1
            //得到的版本是这样的格式
            var serverVersion = new Version(result.Android2bVer);
            // The installed version is read from the package's VersionName.
            var currentVersion = new Version(PackageManager.GetPackageInfo(PackageName, 0).VersionName);
            if (currentVersion < serverVersion)
            {
                expired = true;
                return;
            }

            expired = false;
        }

    }
}
