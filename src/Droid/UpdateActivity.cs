/*
 * Forced-update screen that downloads a newer APK and installs it. OnCreate registers a
 * download-complete receiver and asks for any missing permissions. Pressing update checks the
 * permissions again and fetches server info. It enqueues a DownloadManager request only when
 * AndroidVer is newer than the installed version and a URL is given, then stores the id in
 * Settings and polls progress into the bar. The completion broadcast calls InstallDownload, which
 * checks the archive's package and signatures and then opens the installer. Each failure shows a
 * toast and finishes 1.5 seconds later.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using System;
using System.IO;
using System.Linq;
using Android.Database;
using Android.Net;
using Xamarin.Essentials;
using System.Threading.Tasks;
using SmartDS.Helpers;

namespace SmartDS.Droid
{
    [Activity(Label = "UpdateActivity")]
    public class UpdateActivity : Activity
    {

        /// <summary>
        /// Created in OnCreate; it is used both to enqueue the download and to query its progress
        /// and final status.
        /// </summary>
        private DownloadManager downloader;
        private ProgressBar bar;
        /// <summary>
        /// The nine runtime permissions are checked in OnCreate and again before downloading; the
        /// update stops if any one of them is missing.
        /// </summary>
        private string[] REQUEST_PERMISSIONS;
        private DownloadReceiver receiver;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Window features must be requested before SetContentView, so this call has to stay
            // above it.
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.activity_update);
            // Registered as soon as the activity is created, so a completion broadcast that
            // arrives while it lives reaches InstallDownload.
            InitDownloadReceiver();
            downloader = DownloadManager.FromContext(this);
            bar = FindViewById<ProgressBar>(Resource.Id.progress_bar);
            bar.Visibility = ViewStates.Gone;

            REQUEST_PERMISSIONS =  new string[] {Android.Manifest.Permission.Camera,
            Android.Manifest.Permission.WriteExternalStorage,
            Android.Manifest.Permission.RecordAudio ,
            Android.Manifest.Permission.ModifyAudioSettings,
            Android.Manifest.Permission.Internet,
            Android.Manifest.Permission.AccessWifiState,
            Android.Manifest.Permission.AccessNetworkState,
            Android.Manifest.Permission.AccessFineLocation,
            Android.Manifest.Permission.AccessCoarseLocation
            };


            int requestCode = 0;
            // True only when every permission is granted; if even one is missing, the whole list
            // is requested.
            var permissionsGranted = REQUEST_PERMISSIONS.Select(permission => Android.Support.V4.Content.ContextCompat.CheckSelfPermission(Android.App.Application.Context, permission) == Permission.Granted).All(granted => granted);
            if (!permissionsGranted)
            {
                ActivityCompat.RequestPermissions(this, REQUEST_PERMISSIONS, requestCode);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // With no internet access the options row is hidden, which leaves no way to start the
            // update from this screen.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                FindViewById<TextView>(Resource.Id.txt_result).Text = "你似乎网络状态不佳，请关闭应用，连接网络后再试。";
                FindViewById<LinearLayout>(Resource.Id.lly_options).Visibility = ViewStates.Invisible;

            }


        }

        [Java.Interop.Export("OnBtnUpdateClicked")]
        public void OnBtnUpdateClicked(View view)
        {
            FindViewById<LinearLayout>(Resource.Id.lly_options).Visibility = ViewStates.Invisible;

            // The checks and network calls run on a thread-pool task; each view change inside goes
            // through RunOnUiThread.
            Task.Run(async () =>
            {

                // Checked again here because the user may have denied the request made in
                // OnCreate.
                var permissionsGranted = REQUEST_PERMISSIONS.Select(permission => Android.Support.V4.Content.ContextCompat.CheckSelfPermission(Android.App.Application.Context, permission) == Permission.Granted).All(granted => granted);
                if (!permissionsGranted)
                {

                    RunOnUiThread(() =>
                    {
                        Toast toast = Toast.MakeText(this, "必须获取必要的权限才能继续操作", ToastLength.Short);
                        toast.SetGravity(GravityFlags.Center, 0, 0);
                        toast.Show();

                    });
                    await Task.Delay(1500);
                    Finish();
                    return;
                }


                SmartDS.ApiModels.ServerInfoResult serverInfo = null;

                try { serverInfo = await RestAPI.Core.GetServerInfo(); }
                catch (Exception ex)
                {
                    RunOnUiThread(() =>
                    {
                        Toast toast = Toast.MakeText(this, "获取服务器信息错误", ToastLength.Short);
                        toast.SetGravity(GravityFlags.Center, 0, 0);
                        toast.ShowVeryShortly();
                    });
                    Android.Util.Log.Warn("=====", "获取服务器信息错误:" + ex.Message);
                    await Task.Delay(1500);
                    Finish();
                    return;
                }
                // A blank AndroidVer cannot be compared, so it is handled like a failed fetch.
                if (serverInfo.AndroidVer.IsNullOrWhiteSpace())
                {
                    RunOnUiThread(() =>
                    {
                        Toast toast = Toast.MakeText(this, "获取服务器信息错误", ToastLength.Short);
                        toast.SetGravity(GravityFlags.Center, 0, 0);
                        toast.ShowVeryShortly();
                    });
                    Android.Util.Log.Warn("=====", "获取服务器信息错误");
                    await Task.Delay(1500);
                    Finish();
                    return;
                }

                // System.Version compares component by component, so "1.10" is newer than "1.9"; a
                // string that starts with no number throws here.
                var verServer = serverInfo.AndroidVer.ToVersion();
                var verClient = PackageManager.GetPackageInfo(this.PackageName, 0).VersionName.ToVersion();
                // An equal or newer installed version means there is nothing to download; for
                // example, installed 2.3.0 against server 2.3.0 ends here.
                if (verClient >= verServer)
                {
                    RunOnUiThread(() =>
                    {
                        Toast toast = Toast.MakeText(this, "请重新启动应用", ToastLength.Short);
                        toast.SetGravity(GravityFlags.Center, 0, 0);
                        toast.ShowVeryShortly();
                    });
                    Android.Util.Log.Warn("=====", "不需要更新");
                    await Task.Delay(1500);
                    Finish();
                    return;

                }

                var serverUrl = serverInfo.AndroidUrl;


                if (serverUrl.IsNullOrWhiteSpace())
                {
                    RunOnUiThread(() =>
                    {
                        Toast toast = Toast.MakeText(this, "无法从服务端获取更新", ToastLength.Short);
                        toast.SetGravity(GravityFlags.Center, 0, 0);
                        toast.ShowVeryShortly();
                    });
                    await Task.Delay(1500);
                    Finish();
                    return;
                }

                // The APK is saved to the app-specific external files directory as zds/zds.apk,
                // and its notification stays visible after it completes.
                var request = new DownloadManager.Request(Android.Net.Uri.Parse(serverUrl))
                                .SetDestinationInExternalFilesDir(this, "zds", "zds.apk")
                                .SetTitle("智定损")
                                .SetDescription("智定损最新版本")
                                .SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted);

                long downloadId = downloader.Enqueue(request);
                // Stored because InstallDownload runs later from a broadcast and reads the id from
                // Settings, not from this local.
                Settings.Current.DownloadId = downloadId;

                // Polls every 500 ms on the UI thread until the download is successful or has
                // failed.
                RunOnUiThread(async () =>
                {


                    // Each pass reads [downloaded bytes, total bytes, status]; a status of 0, left
                    // when no row is found, matches neither end state, so polling goes on.
                    bar.Visibility = ViewStates.Visible;
                    var bytesAndStatus = GetBytesAndStatus(downloadId);
                    while ((DownloadStatus)bytesAndStatus[2] != DownloadStatus.Successful && (DownloadStatus)bytesAndStatus[2] != DownloadStatus.Failed)
                    {
                        // Max is set again on every pass, since the total read from the query can
                        // change between polls.
                        bar.Max = bytesAndStatus[1];
                        bar.Progress = bytesAndStatus[0];
                        await Task.Delay(500);
                        bytesAndStatus = GetBytesAndStatus(downloadId);
                    }
                    // The bar is hidden on both success and failure; installing is left to the
                    // completion broadcast.
                    bar.Visibility = ViewStates.Gone;


                });

            });



        }




        /// <summary>
        /// Declining tells the user the update is required and closes the screen after 1.5 seconds.
        /// </summary>
        [Java.Interop.Export("OnBtnCancelUpdateClicked")]
        public void OnBtnCancelUpdateClicked(View view)
        {
            Toast toast = Toast.MakeText(this, "请更新应用后继续使用", ToastLength.Short);
            toast.SetGravity(GravityFlags.Center, 0, 0);
            toast.ShowVeryShortly();

            Task.Run(async () =>
            {
                await Task.Delay(1500);
                Finish();
            });
        }

        private void InitDownloadReceiver()
        {
            IntentFilter filter = new IntentFilter();
            // InstallDownload does not read the id from this action's intent; it queries the id
            // stored in Settings.
            filter.AddAction("android.intent.action.DOWNLOAD_COMPLETE");
            receiver = new DownloadReceiver(InstallDownload);
            this.RegisterReceiver(receiver, filter);

        }

        protected override void OnDestroy()
        {
            this.UnregisterReceiver(receiver);
            base.OnDestroy();
        }

        /// <summary>
        /// Installs only when the saved download is successful and the archive matches this
        /// app's package and signatures.
        /// </summary>
        private void InstallDownload()
        {


            Android.Util.Log.Info("=====", "准备安装");

            // Looks up the download whose id was saved when it was enqueued.
            DownloadManager.Query query = new DownloadManager.Query();
            query.SetFilterById(Settings.Current.DownloadId);
            ICursor cursor = downloader.InvokeQuery(query);

            // With no row for that id nothing is installed; the cursor is still closed below.
            if (cursor.MoveToFirst())
            {

                int columnIndex = cursor.GetColumnIndex(DownloadManager.ColumnStatus);

                int status = cursor.GetInt(columnIndex);
                // Any status other than successful, such as failed or still running, ends without
                // installing.
                if ((DownloadStatus)status == DownloadStatus.Successful)
                {
                    //下载完成安装
                    String uriString = cursor.GetString(cursor.GetColumnIndex(DownloadManager.ColumnLocalUri));

                    // Parsing the local URI and taking its Path gives the file system path used
                    // for the signature check and the installer intent.
                    if (uriString != null)
                    {
                        Android.Util.Log.Info("=====", "downloadFileLocalUri:" + uriString);
                        var apkFile = new Java.IO.File(Android.Net.Uri.Parse(uriString).Path);
                        var apkPath = apkFile.AbsolutePath;
                        Android.Util.Log.Info("=====", "uriString:" + apkPath);
                        // A mismatching archive is logged and skipped, and the cursor is closed
                        // before the early return.
                        if (!MatchesInstalledPackage(apkPath))
                        {
                            Android.Util.Log.Warn("=====", "安装包签名不一致");
                            cursor.Close();
                            return;
                        }
                        var intent = new Intent(Intent.ActionView);
                        // From Android N a file URI cannot be passed to another app, so the APK is
                        // shared through the FileProvider with a read grant.
                        if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.N)
                        {

                            intent.SetFlags(ActivityFlags.GrantReadUriPermission);
                            // The authority is the package name plus ".fileprovider" and has to
                            // match the provider declared for this app.
                            var contentUri = Android.Support.V4.Content.FileProvider.GetUriForFile(this, PackageName + ".fileprovider", new Java.IO.File(apkPath));
                            intent.SetDataAndType(contentUri, "application/vnd.android.package-archive");




                        }
                        else
                        {

                            // Below N a plain file URI is used, and NewTask is added to the intent
                            // that starts the installer.
                            var contentUri = Android.Net.Uri.FromFile(apkFile);
                            intent.SetDataAndType(contentUri, "application/vnd.android.package-archive");
                            intent.AddFlags(ActivityFlags.NewTask);
                        }
                        StartActivity(intent);


                    }

                }
            }
            cursor.Close();

        }

        /// <summary>
        /// True only when the archive parses, has this app's package name, and carries the same set
        /// of signatures as the installed app.
        /// </summary>
        private bool MatchesInstalledPackage(string apkPath)
        {
            var archive = PackageManager.GetPackageArchiveInfo(apkPath, PackageInfoFlags.Signatures);
            if (archive == null || archive.PackageName != PackageName || archive.Signatures == null || archive.Signatures.Count == 0)
            {
                return false;
            }
            var installed = PackageManager.GetPackageInfo(PackageName, PackageInfoFlags.Signatures);
            // If the signature counts differ, the check fails at once, before the sets are
            // compared.
            if (installed.Signatures == null || installed.Signatures.Count != archive.Signatures.Count)
            {
                return false;
            }
            // Sorting both lists in ordinal order makes the comparison ignore order: installed {A,
            // B} and archive {B, A} both become A, B and match.
            var installedSigs = installed.Signatures.Select(s => s.ToCharsString()).OrderBy(s => s, StringComparer.Ordinal);
            var archiveSigs = archive.Signatures.Select(s => s.ToCharsString()).OrderBy(s => s, StringComparer.Ordinal);
            return installedSigs.SequenceEqual(archiveSigs);
        }

        /// <summary>
        /// Returns [bytes downloaded, total bytes, status] for one download; when no row matches,
        /// the defaults -1, -1 and 0 are returned.
        /// </summary>
        private int[] GetBytesAndStatus(long downloadId)
        {
            int[] bytesAndStatus = new int[] { -1, -1, 0 };
            DownloadManager.Query query = new DownloadManager.Query().SetFilterById(downloadId);
            ICursor cursor = null;

            try
            {
                cursor = downloader.InvokeQuery(query);
                if (cursor != null && cursor.MoveToFirst())
                {
                    bytesAndStatus[0] = cursor.GetInt(cursor.GetColumnIndexOrThrow(DownloadManager.ColumnBytesDownloadedSoFar));
                    bytesAndStatus[1] = cursor.GetInt(cursor.GetColumnIndexOrThrow(DownloadManager.ColumnTotalSizeBytes));
                    bytesAndStatus[2] = cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnStatus));
                }
            }
            finally
            {
                if (cursor != null)
                {
                    cursor.Close();
                }
            }
            return bytesAndStatus;
        }


    }


    /// <summary>
    /// Passes the system broadcast on to a callback and holds no state other than that action.
    /// </summary>
    public class DownloadReceiver : BroadcastReceiver
    {
        Action install;

        public DownloadReceiver(Action _install)
        {
            install = _install;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            Android.Util.Log.Info("=====", "收到广播");
            // Runs for every broadcast received, whatever download it refers to; the callback does
            // the filtering.
            install();
        }
    }
}
