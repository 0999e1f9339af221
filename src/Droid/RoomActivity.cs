/*
 * Runs a landscape video call between the user and a remote agent, driven by a SignalR hub, Agora
 * video and REST calls. OnCreate checks permissions and network, wires the hub handlers for server
 * commands, registers the session through SessionIn and starts background downloads of guide
 * pictures, the shutter sound and the video size. When an inspector id arrives, SetInspectorId
 * starts the Agora engine, joining the channel named by CaseId. Captured photos are stamped with
 * text, saved as JPEG, uploaded, and their server record is sent to the agent. Telemetry whose
 * upload fails is queued and retried by a loop that OnResume starts and OnStop ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.Media;
using Android.Media.Projection;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using DT.Xamarin.Agora;
using DT.Xamarin.Agora.Video;
using Java.Interop;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Refit;
using SmartDS.ApiModels;
using SmartDS.Helpers;
using Xamarin.Controls;
using Xamarin.Essentials;
using static SmartDS.EnumExtensions;
using Path = System.IO.Path;
using Location = Android.Locations.Location;

namespace SmartDS.Droid
{
    /// <summary>
    /// 视频通话类
    /// </summary>
    [Activity(ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden, ScreenOrientation = ScreenOrientation.Landscape)]
    public class RoomActivity : Activity
    {
        #region fields for Agora video call
        /// <summary>
        /// 权限序号常量
        /// </summary>
        protected const int REQUEST_ID = 0;
        /// <summary>
        /// 设定视频最大分辨率
        /// </summary>
        protected const int MaxLocalVideoDimension = 150;
        /// <summary>
        /// 申请的权限
        /// </summary>
        protected string[] REQUEST_PERMISSIONS =
        {
            Android.Manifest.Permission.Camera,
            Android.Manifest.Permission.WriteExternalStorage,
            Android.Manifest.Permission.RecordAudio,
            Android.Manifest.Permission.ModifyAudioSettings,
            Android.Manifest.Permission.Internet,
            Android.Manifest.Permission.AccessWifiState,
            Android.Manifest.Permission.AccessNetworkState,
            Android.Manifest.Permission.AccessFineLocation,
            Android.Manifest.Permission.AccessCoarseLocation
        };

        /// <summary>
        /// /声网引擎
        /// </summary>
        protected RtcEngine AgoraEngine;
        /// <summary>
        /// 声网事件处理器
        /// </summary>
        protected AgoraRtcHandler AgoraHandler;
        #endregion
        #region privates
        /// <summary>
        /// Passed as the render mode of the local VideoCanvas in SetupLocalVideo.
        /// </summary>
        private const int RenderModeAdaptive = 3;
        private SurfaceView _localVideoView;
        private bool _isVideoEnabled = true;
        /// <summary>
        /// The local id is set when the join succeeds and the remote id when the first remote frame
        /// is decoded; RefreshDebug only writes them to the debug text view.
        /// </summary>
        private uint _localId;
        private uint _remoteId;
        private string picture = string.Empty;
        private string waittingText = string.Empty;
        private int category = 1;
        private MediaProjectionManager mediaProjectionManager { get; set; }
        private DisplayMetricsDensity screenDensity;
        private int mWindowWidth;
        private int mWindowHeight;
        private ImageReader mImageReader;
        private HubConnection connection;
        private LocationManager locationManager;
        private Location location;
        /// <summary>
        /// Set to true inside SetInspectorId's UI-thread block and to false in Disconnect. It gates
        /// the waiting text, the reconnect notice sent on network recovery and the CopyThat reply
        /// in ChangeCategory.
        /// </summary>
        private bool rtcConnected;
        /// <summary>
        /// Becomes true only after StartAsync succeeds and is cleared by the hub's Closed event.
        /// The connectivity handler restarts the hub only while this is false.
        /// </summary>
        private bool signalRConnected;
        /// <summary>
        /// Makes ScreenCapture return at once while a capture is marked as running, so capture
        /// requests do not overlap.
        /// </summary>
        private bool takingPicture;
        /// <summary>
        /// Holds telemetry records whose first upload failed. ConcurrentQueue is used because
        /// records are added from several Task.Run bodies while the OnResume loop removes them.
        /// </summary>
        private ConcurrentQueue<AppInfoCmd> infoQueue = new ConcurrentQueue<AppInfoCmd>();
        /// <summary>
        /// Filled from the server in OnCreate; each entry's Id names the cached "{Id}.png" file
        /// that SetGuidePic later looks up.
        /// </summary>
        private IEnumerable<GuidepicResult> guidePics;
        /// <summary>
        /// Raw text of the last EvidenceSuggestion message, kept until GetEviMessage parses it.
        /// </summary>
        private string eviMessage;
        /// <summary>
        /// The screen size in pixels and the video size from the server are used together in
        /// OnTouchEvent to map a touch to video coordinates. The video size stays 0×0 until
        /// RestAPI.GetVideoSize completes.
        /// </summary>
        private int screenWidth = 0;
        private int screenHeight = 0;
        private int videoWidth = 0;
        private int videoHeight = 0;
        /// <summary>
        /// While true, OnTouchEvent ignores taps; it is cleared 2 seconds after each focus request.
        /// </summary>
        private bool focusing = false;
        /// <summary>
        /// The last known network state, updated by the connectivity handler; OnCameraClicked
        /// refuses to capture unless it is Internet.
        /// </summary>
        private NetworkAccess access;
        private bool lightOn;
        /// <summary>
        /// The last-mile quality value from OnLastmileQuality, copied into every telemetry record.
        /// </summary>
        private int signalQuality;
        /// <summary>
        /// Keeps the OnResume retry loop running; OnStop clears it.
        /// </summary>
        private bool checkQueue;
        /// <summary>
        /// Stored so that OnDestroy can unsubscribe the same delegate instance from the static
        /// Connectivity event.
        /// </summary>
        private EventHandler<ConnectivityChangedEventArgs> connectivityChanged;
        #endregion
        /// <summary>
        /// 创建服务类，检测网络连接并进行视频连接类初始化
        /// </summary>
        /// <param name="savedInstanceState">Saved instance state.</param>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.RequestWindowFeature(WindowFeatures.NoTitle);
            // Every permission in REQUEST_PERMISSIONS must be granted; one denial makes All return
            // false. Nothing is requested here, so the activity only shows a toast and closes.
            var permissionsGranted = this.REQUEST_PERMISSIONS.Select((permission) => ContextCompat.CheckSelfPermission(this, permission) == Permission.Granted).All((granted) => granted);
            if (!permissionsGranted) {
                var toast = Toast.MakeText(this, "应用没有获取到必须的权限,无法连接视频,请在设置中允许.", ToastLength.Short);
                toast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
                toast.ShowVeryShortly();
                // Finish is delayed by 1.5 seconds on a background task so the toast stays visible
                // before the page closes.
                Task.Run(async () => {
                    Log.Info("=======", "等待结束页面");
                    await Task.Delay(1500);
                    Log.Info("=======", "结束页面");
                    this.Finish();
                });

                // Returning here skips all setup, so no hub, engine or subscription exists for
                // this instance.
                return;
            }
            //网络连接未通过
            this.access = Connectivity.NetworkAccess;
            // Only NetworkAccess.Internet passes. Local, constrained or unknown access also closes
            // the page after the same 1.5-second delay.
            if (access != NetworkAccess.Internet)
            {
                Toast toast = Toast.MakeText(this, $"没有可用的网络连接.", ToastLength.Short);
                toast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
                toast.Show();
                Task.Run(async () => {
                    await Task.Delay(1500);
                    this.Finish();
                });
                return;
            }
            //网络连接状态发生改变的话的提醒，页面销毁时取消
            Connectivity.ConnectivityChanged += this.connectivityChanged = async (s, e) => {
                this.access = e.NetworkAccess;
                if (this.access == NetworkAccess.Internet) {
                    // On network recovery, the hub is restarted first so the reconnect notice
                    // below has a live connection to go through.
                    if (!this.signalRConnected) {
                        await this.ConnectSignalR();
                    }
                    // When a call was active, the agent is asked to reconnect to the same CaseId.
                    // A failure is only logged, so the call state is left unchanged.
                    if (this.rtcConnected) {
                        try {
                            await this.connection.InvokeAsync("SendMessageToUserById", Settings.Current.InspectorId, "Reconnect", Settings.Current.CaseId);
                        } catch (Exception ex) {
                            Log.Warn("=======", "发送重连通知时异常:" + ex.Message);
                        }
                    }
                } else {
                    // The toast is posted through RunOnUiThread, so it can be shown from whichever
                    // thread raises the event.
                    this.RunOnUiThread(() => {
                        var lostToast = Toast.MakeText(this, "网络连接中断!", ToastLength.Long);
                        lostToast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
                        lostToast.Show();
                    });
                }
            };
            this.rtcConnected = false;
            this.takingPicture = false;
            // Keeps the screen awake and hides the status bar for the whole call.
            this.Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);
            this.Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            this.SetContentView(Resource.Layout.activity_room);


            // The full window size in pixels is read here to size the ImageReader below.
            DisplayMetrics metrics = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetMetrics(metrics);
            this.screenDensity = metrics.DensityDpi;
            this.mWindowWidth = metrics.WidthPixels;
            this.mWindowHeight = metrics.HeightPixels;
            this.mediaProjectionManager = this.GetSystemService(Context.MediaProjectionService) as MediaProjectionManager;
            // The reader is sized to the full window in pixels and holds at most two images at
            // once; it is created here, never read in this file, and closed in OnDestroy.
            this.mImageReader = ImageReader.NewInstance(this.mWindowWidth, this.mWindowHeight, (ImageFormatType)Format.Rgba8888, 2);

            // 开始显示视频内容时，在后台从视频服务器中获取提示音音频文件
            Task.Run(async () => {
                // The shutter sound is cached in the app's files directory and downloaded only
                // when absent; ScreenCapture plays it from the same path.
                if (!File.Exists(Path.Combine(this.FilesDir.AbsolutePath, "shutter.mp3")))
                    await RestAPI.GetPhotoMp3(Path.Combine(this.FilesDir.AbsolutePath, "shutter.mp3")).ConfigureAwait(false);
            });
            // 创建实时连接，并创建连接时接收不同类型消息后进行处理的事件
            this.connection = new HubConnectionBuilder()
            .WithUrl($"{RestAPI.ApiUrl}/RemoteFunctionHub?InspectorId={Settings.Current.InspectorId}", op => {
                // The provider drops the first seven characters of the stored token, so a stored
                // "Bearer abc" yields "abc". It runs each time the connection starts, and a value
                // shorter than seven characters makes the range throw.
                op.AccessTokenProvider = () => Task.FromResult(Settings.Current.JWToken[7..]);
            }).Build();
            //设置调用InspectorId事件
            this.connection.On<string>("InspectorId", (id) => {
                this.SetInspectorId(id, false);
            });
            //设置调用WaittingNum事件
            this.connection.On<int>("WaittingNum", this.SetWaittingString);
            //设置调用Disconnect事件
            this.connection.On<string>("Disconnect", (m) => {
                this.Disconnect(m, false);
            });
            //设置调用TakePhoto事件
            this.connection.On<string>("TakePhoto", this.ScreenCapture);
            //设置调用TipMessage事件
            this.connection.On<string>("TipMessage", this.ShowTipMessage);
            // The remaining handlers cover the photo category, the guide picture, heartbeat
            // replies and the evidence dialog.
            this.connection.On<int>("CategoryId", this.ChangeCategory);
            this.connection.On<int>("GuidePic", this.SetGuidePic);
            this.connection.On<string>("Ping", this.Pang);
            this.connection.On<string>("EvidenceSuggestion", this.EvidenceSuggestion);

            // This handler takes no arguments, so it uses the untyped On overload.
            this.connection.On("SeatDisconnected", this.SeatDisconnected);
            // Closing only clears the flag and does not restart the hub. A restart happens only
            // through the connectivity handler once the network returns to Internet.
            this.connection.Closed += (e) => {
                return Task.Run(() => this.signalRConnected = false);
            };




            // The start is not awaited, so SessionIn below can reach the server before the hub is
            // connected. A failed start is only logged and leaves signalRConnected false.
            Task.Run(async () => {
                try {
                    await connection.StartAsync();
                    this.signalRConnected = true;
                } catch (Exception ex) {
                    Android.Util.Log.Info("=======", "SignalR连接异常:" + ex.Message);
                }
            });

            // 实例化定位服务
            this.locationManager = GetSystemService(Context.LocationService) as LocationManager;

            
            // Capture, guide and light buttons stay hidden until SetInspectorId shows them when an
            // agent joins.
            FindViewById<TextView>(Resource.Id.connect_waitting).Text = "连接服务器...";
            FindViewById<Button>(Resource.Id.btn_capture).Visibility = ViewStates.Invisible;
            FindViewById<Button>(Resource.Id.btn_confirm).SetBackgroundColor(Color.Red);
            FindViewById<Button>(Resource.Id.btn_evidence_guide).Visibility = ViewStates.Invisible;
            FindViewById<Button>(Resource.Id.btn_light).Visibility = ViewStates.Invisible;
            // 电子签名面板初始化
            SignaturePadView signature = FindViewById<SignaturePadView>(Resource.Id.pad);
            // The signature pad uses red strokes on white with no prompt text; OnSignatureClicked
            // later exports it with black strokes.
            signature.StrokeColor = Color.Red;
            signature.SetBackgroundColor(Color.White);
            signature.SignaturePromptText = string.Empty;
            signature.CaptionText = "在横线上方空白处进行签名";
            signature.CaptionTextColor = Color.Red;
            signature.CaptionTextSize = 20.0f;
            signature.ClearLabelText = "清除";
            signature.ClearLabelTextSize = 30.0f;

            //========== 登记相关操作在此处开始 ==========
            this.SessionIn();
            // Guide pictures are downloaded one at a time and only when "{Id}.png" is missing, so
            // cached pictures are reused across calls.
            Task.Run(async () => {
                this.guidePics = await RestAPI.Core.GetGuidepics();
                foreach (var pic in this.guidePics) {
                    if (!File.Exists(Path.Combine(this.FilesDir.AbsolutePath, $"{pic.Id}.png"))) {
                        Log.Info("=======", $"图片“{pic.Id}”不存在");
                        await RestAPI.GetGuidepic(Path.Combine(this.FilesDir.AbsolutePath, $"{pic.Id}.png"), pic.PicPath);
                        Log.Info("=======", $"已获取图片{pic.Id}:{pic.Name}");
                    }
                }
            });
            //========== 登记相关操作在此结束 ==========
            DisplayMetrics dm = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetMetrics(dm);
            this.screenWidth = dm.WidthPixels;
            this.screenHeight = dm.HeightPixels;
            // The video size feeds the encoder setup in SetupVideoProfile and the focus mapping.
            // Until the request completes, both values stay 0.
            Task.Run(async () => {
                (this.videoWidth, this.videoHeight) = await RestAPI.GetVideoSize();
            });
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The flag stops a second loop from starting on a later OnResume while one is still
            // running. OnStop clears it, and the loop exits after its current 3-second wait.
            if (!this.checkQueue) {
                this.checkQueue = true;
                //有意添加无限循环，View页面Resume时，异步处理消息队列。
                Task.Run(async () => {
                    while (this.checkQueue) {
                        Log.Info("=====", $"队列长度{this.infoQueue.Count}");
                        if (this.infoQueue.TryDequeue(out var info)) {
                            // This dequeues only one record per pass, so a backlog of N records
                            // takes at least N × 3 seconds to drain. For example, 10 records take
                            // 30 seconds or more.
                            // SendOn is stamped again on every attempt, so it holds the time of
                            // the latest try, not the time the event happened. CreatedOn keeps the
                            // original time.
                            info.DetailInfo.SendOn = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            try {
                                // On failure, the record goes to the back of the queue with Delay
                                // counted up and Waitting set to the queue length at that moment.
                                // For example, a record that fails twice carries Delay 2 more than
                                // at creation.
                                await RestAPI.Core.UploadAppInfo(info);
                            } catch {
                                info.DetailInfo.Delay++;
                                info.DetailInfo.Waitting = this.infoQueue.Count;
                                this.infoQueue.Enqueue(info);
                            }
                        }
                        // One pass every 3 seconds, whether or not the queue held anything.
                        await Task.Delay(3000);
                    }
                });
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            this.checkQueue = false;
        }

        /// <summary>
        /// 获取最新定位服务信息
        /// </summary>
        /// <returns>Location.</returns>
        private Location LastKnownLocation()
        {
            // Each provider's cached fix is compared, and the one with the smallest Accuracy is
            // kept; Accuracy is a radius in meters, so smaller is better. For example, gps at 12 m
            // and network at 40 m gives the gps fix. The result is null when no provider has a
            // cached fix, and no new fix is requested.
            this.locationManager = (LocationManager)this.GetSystemService(Context.LocationService);
            IList<string> providers = locationManager.AllProviders;
            Location bestLocation = null;
            foreach (string provider in providers) {
                Location l = this.locationManager.GetLastKnownLocation(provider);
                if (l == null) {
                    Log.Warn("=======", provider + "获取不到位置信息");
                    continue;
                }
                if (bestLocation == null || l.Accuracy < bestLocation.Accuracy) {
                    bestLocation = l;
                }
            }
            return bestLocation;
        }

        /// <summary>
        /// 坐席意外断开连接后的处理
        /// </summary>
        /// <returns>The disconnected.</returns>
        private void SeatDisconnected()
        {
            // The toast is posted to the UI thread first, then Disconnect starts its own
            // 1.5-second wait before closing, which leaves time to read the toast.
            this.RunOnUiThread(() => {
                var toast = Toast.MakeText(this, "座席端意外断开连接,请重新尝试连接坐席.", ToastLength.Short);
                toast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
                toast.ShowVeryShortly();
            });
            Disconnect(string.Empty, false);
        }

        /// <summary>
        /// 挂断连接
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="clearMessage">If set to <c>true</c> clear message.</param>
        private void Disconnect(string message, bool clearMessage = false)
        {
            // Disconnect can be called from hub handlers on background threads, so the text change
            // goes through the UI thread.
            this.RunOnUiThread(() => {
                this.FindViewById<TextView>(Resource.Id.connect_waitting).Text = "正在断开连接...";
            });
            //避免继续发送心跳指令
            this.rtcConnected = false;
            // 释放视频资源
            if (this.AgoraEngine != null) {
                // Teardown order: stop the preview, detach the local canvas, leave the channel,
                // then dispose. Setting the field to null makes OnTouchEvent skip focusing and
                // lets the null check here skip a second teardown.
                this.AgoraEngine.StopPreview();
                this.AgoraEngine.SetupLocalVideo(null);
                this.AgoraEngine.LeaveChannel();
                this.AgoraEngine?.Dispose();
                this.AgoraEngine = null;
            }

            // 根据情况关闭和服务器端的链接
            Task.Run(async () => {
                // The 1.5-second delay leaves the "disconnecting" text and any toast on screen
                // before Finish. The shown callers pass false, which keeps RegistNo and
                // InspectorId in Settings.
                await Task.Delay(1500);
                if (clearMessage) {
                    Settings.Current.RegistNo = string.Empty;
                    Settings.Current.InspectorId = string.Empty;
                }
                this.Finish();
            });
            // 关闭和服务器端的链接
            Task.Run(async () => {
                // Stopping the hub runs in parallel with the delayed Finish; OnDestroy calls
                // StopSignalR as well.
                await this.StopSignalR();
            });
        }

        /// <summary>
        /// 显示等待人数
        /// </summary>
        /// <param name="num">Number.</param>
        private void SetWaittingString(int num)
        {
            // Once a call is active, waiting counts from the server no longer replace the status
            // text.
            if (!this.rtcConnected) {
                this.RunOnUiThread(() => {
                    this.waittingText = $"目前有{num}个人在等待，请稍候.客服人员会尽快接通你的视频..";
                    this.FindViewById<TextView>(Resource.Id.connect_waitting).Text = this.waittingText;
                });
            }
        }

        /// <summary>
        /// 和服务器重连
        /// </summary>
        /// <returns>The sign.</returns>
        private async Task ConnectSignalR()
        {
            // Any start failure, including a start on a connection that is not in the disconnected
            // state, ends in the catch. The user sees a toast and signalRConnected stays false.
            try {
                await connection.StartAsync();
                this.signalRConnected = true;
            } catch (Exception ex) {
                this.RunOnUiThread(() => {
                    var toast = Toast.MakeText(this, "连接服务器异常,请重新尝试连接.", ToastLength.Short);
                    toast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
                    toast.ShowVeryShortly();
                });
                Log.Warn("=======", "连接SignalR时异常:" + ex.Message);
            }
        }

        /// <summary>
        /// The activity declares orientation and keyboard changes as handled, so those changes
        /// arrive here instead of recreating the activity, and nothing beyond the base call is
        /// done.
        /// </summary>
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
        }

        /// <summary>
        /// 设置坐席ID，开始全部界面的连接
        /// </summary>
        /// <param name="inspectorId">Inspector identifier.</param>
        /// <param name="reconnect">If set to <c>true</c> reconnect.</param>
        public void SetInspectorId(string inspectorId, bool reconnect = false)
        {
            // Telemetry is sent for every inspector assignment, even when the call is already
            // running. A failed upload is queued for the OnResume loop.
            Task.Run(async () => {
                var info = GetAppInfo("SetInspectorId");
                info.DetailInfo.SendOn = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Log.Info("=====", info.ToString());
                try {
                    await RestAPI.Core.UploadAppInfo(info);
                } catch {
                    info.DetailInfo.Delay++;
                    info.DetailInfo.Waitting = this.infoQueue.Count;
                    this.infoQueue.Enqueue(info);
                }
            });

            // This guard stops a repeated InspectorId message during a call from starting a second
            // engine.
            if (!this.rtcConnected) {

                // The location is read on the calling thread, before the UI block runs.
                this.location = this.LastKnownLocation();
                this.RunOnUiThread(() => {
                    this.rtcConnected = true;
                    Log.Info("=======", $"{DateTime.Now}:坐席号码:{inspectorId}");
                    // 开始连接声网视频
                    this.FindViewById<TextView>(Resource.Id.connect_waitting).Text = "坐席接入中...";
                    // The engine setup adds a view to the layout, so it runs inside the UI-thread
                    // block.
                    this.InitAgoraEngineAndJoinChannel();
                    Settings.Current.InspectorId = inspectorId;
                    // After the engine starts, the agent is asked to begin pinging; its Ping
                    // messages are answered by Pang.
                    this.StartPing();
                    if (reconnect) {
                        // The reconnect notice is sent only when SessionIn finds this case already
                        // assigned to an agent, which means a negative waiting count.
                        Task.Run(async () => {
                            // Uses the InspectorId just stored in Settings and the CaseId set by
                            // SessionIn.
                            await this.connection.InvokeAsync("SendMessageToUserById", Settings.Current.InspectorId, "Reconnect", Settings.Current.CaseId);
                        });
                    }
                    // Both status texts are set within the same UI-thread pass, so this is the one
                    // that is drawn.
                    this.FindViewById<TextView>(Resource.Id.connect_waitting).Text = "坐席正在为您服务";
                    this.FindViewById<Button>(Resource.Id.btn_capture).Visibility = ViewStates.Visible;
                    this.FindViewById<Button>(Resource.Id.btn_evidence_guide).Visibility = ViewStates.Visible;
                    this.FindViewById<Button>(Resource.Id.btn_light).Visibility = ViewStates.Visible;
                });
            }
        }

        /// <summary>
        /// Records the remote uid and refreshes the debug text; no remote view is attached in this
        /// class.
        /// </summary>
        public void OnFirstRemoteVideoDecoded(int uid, int width, int height, int elapsed)
        {
            this.RunOnUiThread(() => {
                SetupRemoteVideo(uid);
            });
        }

        /// <summary>
        /// OnRemoteUserLeft has an empty body, so a remote user going offline has no visible effect
        /// here.
        /// </summary>
        public void OnUserOffline(int uid, int reason) => this.RunOnUiThread(this.OnRemoteUserLeft);

        public void OnUserMuteVideo(int uid, bool muted) => this.RunOnUiThread(() => {
            OnRemoteUserVideoMuted(uid, muted);
        });

        public void OnJoinChannelSuccess(string channel, int uid, int elapsed)
        {
            // The int uid is cast to uint, so a negative value wraps around; for example, -1
            // becomes 4294967295.
            this._localId = (uint)uid;
            RefreshDebug();
        }
        /// <summary>
        /// Reads both ids on the UI thread, for example "local: 12\nremote: 34".
        /// </summary>
        public void RefreshDebug() => this.RunOnUiThread(() => {
            this.FindViewById<TextView>(Resource.Id.tv_debug).Text = string.Format("local: {0}\nremote: {1}", this._localId, this._remoteId);
        });


        public void OnFirstLocalVideoFrame(float width, float height, int elapsed)
        {
        }

        /// <summary>
        /// 初始化声网引擎并加入通道
        /// </summary>
        private void InitAgoraEngineAndJoinChannel()
        {
            // The order matters: the engine must exist before the profile is set, and the local
            // canvas must be set before joining the channel.
            this.InitializeAgoraEngine();
            this.SetupVideoProfile();
            this.SetupLocalVideo();
            this.JoinChannel();
        }
        protected override void OnDestroy()
        {
            // The hub is stopped in the background because OnDestroy cannot await.
            Task.Run(async () => {
                await this.StopSignalR();
            });
            // Connectivity.ConnectivityChanged is a static event, so without this the handler
            // would keep this activity reachable after it is destroyed.
            Connectivity.ConnectivityChanged -= this.connectivityChanged;
            this.mImageReader?.Close();
            base.OnDestroy();
        }
        /// <summary>
        /// 释放资源
        /// </summary>
        private async Task StopSignalR()
        {
            // DisposeAsync runs even when StopAsync throws, because the stop error is caught and
            // only logged.
            if (this.connection != null) {
                Android.Util.Log.Info("=======", "SignalR非空，正在停止");
                try {
                    await this.connection.StopAsync();
                    Android.Util.Log.Info("=======", $"SignalR状态:{this.connection}");
                } catch (Exception ex) {
                    Android.Util.Log.Info("=======", "SignalR断开异常:" + ex.Message);
                }
                Android.Util.Log.Info("=======", "SignalR开始释放资源");
                await this.connection.DisposeAsync();
                Android.Util.Log.Info("=======", "SignalR资源已清空");
            }
        }
        #region 页面部件事件
        /// <summary>
        /// 点击影像关闭按钮
        /// </summary>
        /// <param name="view"></param>
        [Export("OnLocalVideoMuteClicked")]
        public void OnLocalVideoMuteClicked(View view)
        {
            //隐藏影像，把按钮设计为反色
            ImageView button = (ImageView)view;
            // The button's Selected state means video is muted. Each tap flips it and swaps the
            // icon, and the engine mute and _isVideoEnabled follow the new state.
            if (button.Selected) {
                button.Selected = false;
                button.SetImageResource(Resource.Drawable.ic_vc_video);
            } else {
                button.Selected = true;
                button.SetImageResource(Resource.Drawable.ic_vc_no_video);
            }
            this.AgoraEngine.MuteLocalVideoStream(button.Selected);
            this._isVideoEnabled = !button.Selected;
        }

        /// <summary>
        /// 点击声音管理按钮
        /// </summary>
        /// <param name="view"></param>
        [Export("OnLocalAudioMuteClicked")]
        public void OnLocalAudioMuteClicked(View view)
        {
            ImageView button = (ImageView)view;
            // Same toggle pattern for audio: Selected means the local audio stream is muted.
            if (button.Selected) {
                button.Selected = false;
                button.SetImageResource(Resource.Drawable.ic_audio);
            } else {
                button.Selected = true;
                button.SetImageResource(Resource.Drawable.ic_no_audio);
            }
            this.AgoraEngine.MuteLocalAudioStream(button.Selected);
        }

        /// <summary>
        /// 点击摄影机切换按钮
        /// </summary>
        /// <param name="view"></param>
        [Export("OnSwitchCameraClicked")]
        public void OnSwitchCameraClicked(View view)
        {
            this.AgoraEngine.SwitchCamera();
        }

        /// <summary>
        /// 点击开启、关闭手电筒按钮
        /// </summary>
        /// <param name="view"></param>
        [Export("OnOpenLightClicked")]
        public void OnOpenLightClicked(View view)
        {
            // The torch is only used when the engine reports support. lightOn tracks the state
            // between taps, and the background drawable is swapped to match.
            if (this.AgoraEngine.IsCameraTorchSupported) {
                if (this.lightOn) {
                    this.AgoraEngine.SetCameraTorchOn(false);
                    this.FindViewById<Button>(Resource.Id.btn_light).Background = GetDrawable(Resource.Drawable.roundcorner_videocallbtn_l);
                    this.lightOn = false;
                    return;
                } else {
                    this.AgoraEngine.SetCameraTorchOn(true);
                    this.FindViewById<Button>(Resource.Id.btn_light).Background = GetDrawable(Resource.Drawable.roundcorner_videocallbtn_l2);
                    this.lightOn = true;
                }
            } else {
                var toast = Toast.MakeText(this, $"当前相机不支持手电筒常亮.", ToastLength.Short);
                toast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
                toast.ShowVeryShortly();
            }
        }

        /// <summary>
        /// 点击关闭视频连接按钮
        /// </summary>
        /// <param name="view"></param>
        [Export("OnEncCallClicked")]
        public void OnEncCallClicked(View view)
        {
            // When an agent is known, DisconnectMe is sent first. ContinueWith runs whether the
            // send succeeds or throws, so a failed send does not stop the hang-up.
            if (!Settings.Current.InspectorId.IsNullOrWhiteSpace()) {
                Task.Run(async () => {
                    // The agent is told first; Disconnect, which stops SignalR, waits for the notice.
                    await this.connection.InvokeAsync("SendMessageToUserById", Settings.Current.InspectorId, "DisconnectMe", string.Empty);
                }).ContinueWith(_ => this.Disconnect(string.Empty, false));
                return;
            }
            // With no agent assigned, there is nobody to notify, so the call ends at once.
            this.Disconnect(string.Empty, false);
        }

        /// <summary>
        /// 点击拍照按钮
        /// </summary>
        /// <param name="view"></param>
        [Export("OnCameraClicked")]
        public void OnCameraClicked(View view)
        {
            // 拍照无网络判断
            if (this.access != NetworkAccess.Internet) {
                this.RunOnUiThread(() => {
                    var toast = Toast.MakeText(this, $"没有网络连接,取证无效.", ToastLength.Short);
                    toast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
                    toast.ShowVeryShortly();
                });
                return;
            }
            Log.Info("=======", "按拍照按钮开始截屏");
            // ScreenCapture blocks while Capture polls for the snapshot, so it runs off the UI
            // thread.
            Task.Run(() => {
                this.ScreenCapture(Settings.Current.InspectorId);
            });
        }

        /// <summary>
        /// 点击保存签名
        /// </summary>
        /// <param name="view"></param>
        [Export("OnSignatureClicked")]
        public void OnSignatureClicked(View view)
        {
            Log.Info("=======", "开始保存签名");
            // The pad is looked up on the UI thread before the background task reads its image.
            SignaturePadView signature = FindViewById<SignaturePadView>(Resource.Id.pad);

            Task.Run(async () => {
                Log.Info("=======", "开始保存签名");
                Bitmap bm = signature.GetImage(Color.Black, Color.White, true, true);

                // Signatures are saved into the same "Screenshots" folder as photos, which is
                // created when missing.
                string SD_CARD_TEMP_DIR = Android.OS.Environment.ExternalStorageDirectory + "/" + "Screenshots";
                Java.IO.File file = new Java.IO.File(SD_CARD_TEMP_DIR);
                if (!file.Exists()) {
                    file.Mkdirs();
                }

                FileStream fileStream = null;
                var s_path = string.Empty;
                // The file name is the UTC tick count plus ".jpg"; ticks grow by 10,000,000 each
                // second, so later files get larger names.
                var s_fileName = DateTime.UtcNow.Ticks + ".jpg";
                try {
                    s_path = Path.Combine(SD_CARD_TEMP_DIR, s_fileName);
                    fileStream = new FileStream(s_path, FileMode.Create);
                    // The signature is written as JPEG at quality 80. A write error is logged and
                    // ends the task before any upload.
                    bm.Compress(Bitmap.CompressFormat.Jpeg, 80, fileStream);
                    fileStream.Flush();
                    fileStream.Close();
                } catch (Exception ex) {
                    Log.Error("=======", "签名保存失败:" + ex.Message);
                    return;
                }
                var path = string.Empty;
                try {
                    // Only ApiException is caught, so other exceptions end this task without a trace.
                    path = await RestAPI.UploadPhoto(new FileInfoPart(new FileInfo(s_path), "photo.jpg", "image/jpg"));
                } catch (ApiException ae) {
                    Log.Error("=======", ae.Message);
                    this.takingPicture = false;
                    return;
                }
                Log.Info("=======", "照片已上传，相对路径：“" + path + "”");
                // The location is read again at upload time; with no fix, both coordinates are
                // sent as null.
                this.location = LastKnownLocation();
                // Signatures use the fixed category 20, while photos use the category set by the
                // agent.
                var cmd = new UplaodCmd() {
                    CategoryId = 20,
                    Longitude = this.location?.Longitude.ToString(),
                    Latitude = this.location?.Latitude.ToString(),
                    Picpath = path
                };
                try {
                    // The server records the uploaded path under the current CaseId, and the
                    // returned record goes to the agent as JSON in a NewSign message.
                    var uploadResult = await RestAPI.Core.UploadFileName(Settings.Current.CaseId, cmd);
                    var uploadStr = JsonConvert.SerializeObject(uploadResult);
                    await this.connection.InvokeAsync("SendMessageToUserById", Settings.Current.InspectorId, "NewSign", uploadStr);

                    Log.Info("=======", "照片上传名称“" + uploadResult.FileName + "”");
                } catch (ApiException ae) {
                    Log.Error("=======", ae.Message);
                    Log.Warn("=======", "照片已上传，但上传路径失败");
                    this.takingPicture = false;
                    return;
                }
            });
            // The signature layout is hidden right away while the save and upload continue in the
            // background; Positive shows it again.
            FindViewById<RelativeLayout>(Resource.Id.layout_photo).Visibility = ViewStates.Invisible;
        }
        /// <summary>
        /// 返回键事件，挂断并返回登记页
        /// </summary>
        public override void OnBackPressed()
        {
            // Back mirrors the end-call button. The base method is not called, so the page closes
            // only through Disconnect's delayed Finish.
            if (!Settings.Current.InspectorId.IsNullOrWhiteSpace()) {
                Task.Run(async () => {
                    await this.connection.InvokeAsync("SendMessageToUserById", Settings.Current.InspectorId, "DisconnectMe", string.Empty);
                }).ContinueWith(_ => this.Disconnect(string.Empty, false));
                return;
            }
            this.Disconnect(string.Empty, false);
        }

        #endregion

        /// <summary>
        /// 截屏
        /// 用首次截屏的图片作为返回
        /// </summary>
        /// <returns>The capture.</returns>
        /// <param name="path">Path.</param>
        private string Capture(string path)
        {
            // The snapshot is started without waiting. check_snapshot is then polled up to 5
            // times, 200 ms apart, so the wait is about 1 second at most. For example, if the
            // third poll returns nonzero, the wait is about 600 ms.
            Task.Run(() => XCapturePlugin.snapshot(path));
            var result = 0;
            var wait_time = 0;
            Task.Run(() => {
                while (result == 0 && wait_time < 5) {
                    Task.Delay(200).Wait();
                    result = XCapturePlugin.check_snapshot(path);
                    wait_time++;
                }
            }).Wait();

            // A result still 0 after 5 polls counts as a failed capture, and null goes back to
            // ScreenCapture.
            if (result == 0) {
                return null;
            }

            Bitmap bitmap = null;
            try {
                bitmap = BitmapFactory.DecodeFile(path);
            } catch (Exception ex) {
                Log.Info("=======", "获取bitmap失败:" + ex.Message);
            }
            // BitmapFactory.DecodeFile returns null for a missing or undecodable file, and that
            // also yields null.
            if (bitmap == null) {
                return null;
            }

            // The stamped JPEG gets a tick-based name, separate from the BMP path that was passed
            // in.
            var fileName = DateTime.UtcNow.Ticks + ".jpg";

            return store(bitmap, fileName, !this.AgoraEngine.IsCameraTorchSupported);
        }

        /// <summary>
        /// 取证截屏
        /// </summary>
        private void ScreenCapture(string message)
        {
            // A second request while one is marked as running is dropped without a reply to the
            // agent.
            if (this.takingPicture)
                return;

            // Capture telemetry is sent in the background and does not hold up the capture.
            Task.Run(async () => {
                var info = GetAppInfo("ScreenCapture");
                info.DetailInfo.SendOn = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Log.Info("=====", info.ToString());
                try {
                    await RestAPI.Core.UploadAppInfo(info);
                } catch {
                    info.DetailInfo.Delay++;
                    info.DetailInfo.Waitting = this.infoQueue.Count;
                    this.infoQueue.Enqueue(info);
                }
            });

            // The id passed in replaces the one in Settings; the photo button passes the current
            // value back unchanged.
            Settings.Current.InspectorId = message;
            this.location = this.LastKnownLocation();
            // With no fix, 360.0 is used for both coordinates. This is outside valid latitude
            // (−90..90) and longitude (−180..180), so it cannot be mistaken for a real position.
            var lat = this.location == null ? 360.0 : this.location.Latitude;
            var lng = this.location == null ? 360.0 : this.location.Longitude;
            this.takingPicture = true;
            Android.Util.Log.Info("=======", "收到拍照指令开始截屏");
            //播放拍照提示
            this.RunOnUiThread(() => {
                // The shutter sound is mixed into the engine's audio and played once (cycle 1).
                // The call uses AgoraEngine, which is null before a call starts or after
                // Disconnect.
                this.AgoraEngine.StartAudioMixing(Path.Combine(FilesDir.AbsolutePath, "shutter.mp3"), false, false, 1);
            });

            var path = Android.OS.Environment.ExternalStorageDirectory + "/" + "Screenshots";
            Java.IO.File file = new Java.IO.File(path);
            if (!file.Exists()) {
                file.Mkdirs();
            }
            // The BMP is named by local time in HHmmss, so two captures within the same second
            // share a path.
            var bmp_path = Path.Combine(path, DateTime.Now.ToString("HHmmss") + ".bmp");
            // Capture blocks here for up to about a second of polling plus decoding and stamping.
            var jpg_path = Capture(bmp_path);
            if (!jpg_path.IsNullOrWhiteSpace()) {
                // The BMP is removed only when a JPEG was produced; after a failed capture it
                // stays on disk.
                var fbmp = new Java.IO.File(bmp_path);
                fbmp.Delete();
                Task.Run(async () => {
                    var uploadPath = string.Empty;
                    try {
                        // The upload has two steps: the file upload returns a relative path, then
                        // UploadFileName registers that path with category and coordinates. The
                        // result reaches the agent as a NewPicture message.
                        uploadPath = await RestAPI.UploadPhoto(new FileInfoPart(new FileInfo(jpg_path), "photo.jpg", "image/jpg"));
                    } catch (ApiException ae) {
                        Log.Error("=======", ae.Message);
                        this.takingPicture = false;
                        return;
                    }
                    Log.Info("=======", "照片已上传，相对路径：“" + uploadPath + "”");

                    var cmd = new UplaodCmd() {
                        CategoryId = this.category,
                        Longitude = lng.ToString(),
                        Latitude = lat.ToString(),
                        Picpath = uploadPath
                    };

                    try {
                        var uploadResult = await RestAPI.Core.UploadFileName(Settings.Current.CaseId, cmd);
                        var uploadStr = JsonConvert.SerializeObject(uploadResult);
                        await this.connection.InvokeAsync("SendMessageToUserById", Settings.Current.InspectorId, "NewPicture", uploadStr);

                        Log.Info("=======", "照片上传名称“" + uploadResult.FileName + "”");
                    } catch (ApiException ae) {
                        Log.Error("=======", ae.Message);
                        Log.Warn("=======", "照片已上传，但上传路径失败");
                        this.takingPicture = false;
                        return;
                    }
                });
            }

            // The flag is cleared once Capture returns, while the upload task may still be
            // running.
            this.takingPicture = false;
        }

        /// <summary>
        /// 隐藏除画面外所有按钮
        /// </summary>
        private void hideButtons()
        {
            // Hides the controls and dims the system bars with LowProfile; showButtons undoes
            // both.
            FindViewById<Button>(Resource.Id.btn_capture).Visibility = ViewStates.Invisible;
            FindViewById<Button>(Resource.Id.btn_evidence_guide).Visibility = ViewStates.Invisible;
            FindViewById<ImageView>(Resource.Id.btn_disconnect).Visibility = ViewStates.Invisible;
            FindViewById<TextView>(Resource.Id.connect_waitting).Visibility = ViewStates.Invisible;
            this.Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LowProfile;
        }

        /// <summary>
        /// 重新显示按钮，上传记录成功后执行
        /// </summary>
        private void showButtons()
        {
            FindViewById<Button>(Resource.Id.btn_capture).Visibility = ViewStates.Visible;
            FindViewById<Button>(Resource.Id.btn_evidence_guide).Visibility = ViewStates.Visible;
            FindViewById<ImageView>(Resource.Id.btn_disconnect).Visibility = ViewStates.Visible;
            FindViewById<TextView>(Resource.Id.connect_waitting).Visibility = ViewStates.Visible;
            this.Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.Visible;
        }

        /// <summary>
        /// 向图片中添加文字
        /// </summary>
        /// <returns>The text to bitmap.</returns>
        /// <param name="gContext">G context.</param>
        /// <param name="bitmap">Bitmap.</param>
        /// <param name="gText">G text.</param>
        public static Bitmap DrawTextToBitmap(Context gContext, Bitmap bitmap, IEnumerable<string> gText)
        {
            // GetConfig can return null, so ARGB_8888 is used instead. Copy with true makes a
            // mutable copy, so the caller's bitmap is not drawn on.
            Bitmap.Config bitmapConfig = bitmap.GetConfig();
            if (bitmapConfig == null) {
                bitmapConfig = Bitmap.Config.Argb8888;
            }
            bitmap = bitmap.Copy(bitmapConfig, true);
            Canvas canvas = new Canvas(bitmap);
            // 新建画笔
            Paint paint = new Paint(PaintFlags.AntiAlias);
            paint.Color = new Android.Graphics.Color(255, 0, 0);
            // 文字大小
            paint.TextSize = 20;
            paint.SetShadowLayer(1, 0, 1, Android.Graphics.Color.White);
            Rect bounds = new Rect();
            var height = 25;
            // Text starts at one twentieth of the width; for a width of 1920, that is x = 96.
            var padding_horizontal = bitmap.Width / 20;
            // Integer division runs first, so a height of 1050 gives 1050/100 = 10, then 10 × 90 =
            // 900 rather than 945. For a height of 1080 the start is also 900.
            var padding_vertical = bitmap.Height / 100 * 90;
            foreach (var item in gText) {
                paint.GetTextBounds(item, 0, item.Length, bounds);
                canvas.DrawText(item, padding_horizontal, padding_vertical, paint);
                // Each line moves 25 px down; four lines from 900 land at 900, 925, 950 and 975.
                padding_vertical += height;
            }
            return bitmap;
        }
        /// <summary>
        /// 保存图片
        /// </summary>
        /// <returns>The store.</returns>
        /// <param name="bm">Bm.</param>
        /// <param name="fileName">File name.</param>
        public string store(Bitmap bm, string fileName, bool isFront)
        {
            // The stamp holds up to four lines: registration number, current time, then latitude
            // and longitude, or a single "position unknown" line when there is no fix.
            List<string> _textToDraw = new List<string>();
            _textToDraw.Add(Settings.Current.RegistNo);
            _textToDraw.Add(DateTime.Now.ToString());
            this.location = this.LastKnownLocation();
            if (this.location != null) {
                _textToDraw.Add($"纬度:{this.location.Latitude}");
                _textToDraw.Add($"经度:{this.location.Longitude}");
            } else {
                _textToDraw.Add("位置未知");
            }
            // The stamped copy is saved below, not the bitmap passed in.
            var new_bmp = DrawTextToBitmap(this, bm, _textToDraw);

            // Photos share the external "Screenshots" folder with the BMP snapshots and
            // signatures.
            string SD_CARD_TEMP_DIR = Android.OS.Environment.ExternalStorageDirectory + "/" + "Screenshots";
            Java.IO.File file = new Java.IO.File(SD_CARD_TEMP_DIR);
            if (!file.Exists()) {
                file.Mkdirs();
            }

            FileStream fileStream = null;
            string path = string.Empty;
            try {
                path = Path.Combine(SD_CARD_TEMP_DIR, fileName);
                fileStream = new FileStream(path, FileMode.Create);
                // The image is saved as JPEG at quality 80. If the write fails, no path is
                // returned, so nothing is uploaded.
                new_bmp.Compress(Bitmap.CompressFormat.Jpeg, 80, fileStream);
                fileStream.Flush();
                fileStream.Close();
            } catch (Exception ex) {
                Log.Error("=======", "照片保存失败:" + ex.Message);
                return null;
            }
            return path;
        }

        #region AgoraEngine Handling

        /// <summary>
        /// The handler is built with this activity and kept in AgoraHandler when the engine is
        /// created.
        /// </summary>
        private void InitializeAgoraEngine() => this.AgoraEngine = RtcEngine.Create(BaseContext, "YOUR_AGORA_APP_ID", this.AgoraHandler = new AgoraRtcHandler(this));

        /// <summary>
        /// 设置视频的方向和方式
        /// 比如，竖直还是水平方向
        /// </summary>
        ///
        private void SetupVideoProfile()
        {
            //关闭人脸对焦功能
            this.AgoraEngine.SetCameraAutoFocusFaceModeEnabled(false);
            //设置视频参数
            VideoEncoderConfiguration videoEncoderConfiguration = new VideoEncoderConfiguration(new VideoEncoderConfiguration.VideoDimensions(this.videoWidth, this.videoHeight), VideoEncoderConfiguration.FRAME_RATE.FrameRateFps30, 1,  VideoEncoderConfiguration.ORIENTATION_MODE.OrientationModeFixedLandscape);
            this.AgoraEngine.SetVideoEncoderConfiguration(videoEncoderConfiguration);
            // 启动视频播放
            this.AgoraEngine.EnableVideo();
        }
        /// <summary>
        /// 设置本地视频
        /// </summary>
        private void SetupLocalVideo()
        {
            // 设置视频容器
            FrameLayout videoContainer = this.FindViewById<FrameLayout>(Resource.Id.remote_container);
            // 创建RtcEngine的视频显示控件，为显示本地视频准备View
            this._localVideoView = RtcEngine.CreateRendererView(this.BaseContext);
            // SetZOrderMediaOverlay puts this surface above other surfaces in the window. The
            // local preview is placed inside remote_container.
            this._localVideoView.SetZOrderMediaOverlay(true);
            // 将本地视图添加到视频容器内
            videoContainer.AddView(this._localVideoView);
            // 设置本地视频
            this.AgoraEngine.SetupLocalVideo(new VideoCanvas(this._localVideoView, RenderModeAdaptive, 0));
            //如果加密密码不为空
            if (!string.IsNullOrEmpty(Settings.Current.EncryptionPhrase)) {
                this.AgoraEngine.SetEncryptionMode(Settings.Current.EncryptionType.GetModeString());
                this.AgoraEngine.SetEncryptionSecret(Settings.Current.EncryptionPhrase);
            }

            // 开始本地视频
            this.AgoraEngine.StartPreview();
            // Reset so the next torch tap turns the light on.
            this.lightOn = false;
        }
        /// <summary>
        /// 加入视频通话
        /// </summary>
        private void JoinChannel()
        {
            // When the current camera reports no torch support, the camera is switched once before
            // joining.
            if (!this.AgoraEngine.IsCameraTorchSupported) {
                this.AgoraEngine.SwitchCamera();
            }
            // The channel name is the CaseId from SessionIn, with a null token and uid 0 so the
            // engine assigns the local uid.
            this.AgoraEngine.JoinChannel(null, Settings.Current.CaseId, string.Empty, 0);
        }
        /// <summary>
        /// 连接视频，设置远程视频
        /// </summary>
        /// <param name="uid">UID</param>
        private void SetupRemoteVideo(int uid)
        {
            // Same uint cast as the local id, so negative uids wrap.
            this._remoteId = (uint)uid;
            RefreshDebug();
        }

        /// <summary>
        /// 离开视频通话
        /// </summary>
        private void LeaveChannel() => this.AgoraEngine.LeaveChannel();

        private void OnRemoteUserLeft()
        {
        }

        /// <summary>
        /// 远程连接视频关闭通知
        /// </summary>
        /// <param name="uid">Uid.</param>
        /// <param name="muted">If set to <c>true</c> muted.</param>
        private void OnRemoteUserVideoMuted(int uid, bool muted)
        {
        }
        #endregion AgoraEngine Handling


        protected bool CheckPermissions(bool requestPermissions = true)
        {
            // This returns the status before any request. The user's answer to the request arrives
            // later through the permission result callback with REQUEST_ID.
            var granted = this.REQUEST_PERMISSIONS.Select((permission) => ContextCompat.CheckSelfPermission(this, permission) == Permission.Granted).All((granted) => granted);
            if (requestPermissions && !granted) {
                ActivityCompat.RequestPermissions(this, this.REQUEST_PERMISSIONS, REQUEST_ID);
            }
            return granted;
        }


        /// <summary>
        /// Rotates the bitmap.
        /// </summary>
        /// <returns>The rotated bitmap.</returns>
        /// <param name="angle">Angle.</param>
        /// <param name="bitmap">Bitmap.</param>
        private Bitmap RotateBitmap(int angle, Bitmap bitmap)
        {

            //旋转图片 动作
            Matrix matrix = new Matrix();
            // The matrix rotates the whole bitmap; a 90-degree turn of a 1920×1080 image gives
            // 1080×1920.
            matrix.PostRotate(angle);
            // 创建新的图片
            Bitmap resizedBitmap = Bitmap.CreateBitmap(bitmap, 0, 0,
                    bitmap.Width, bitmap.Height, matrix, true);
            // The source is recycled only when CreateBitmap returned a different object, because
            // it can return the same instance when nothing changes. After a rotation the caller
            // must not use the original.
            if (resizedBitmap != bitmap && bitmap != null && !bitmap.IsRecycled) {
                bitmap.Recycle();
                bitmap = null;
            }
            return resizedBitmap;
        }

        /// <summary>
        /// Server tip text is shown as a centered short toast on the UI thread.
        /// </summary>
        private void ShowTipMessage(string message) => this.RunOnUiThread(() => {
            var toast = Toast.MakeText(this, message, ToastLength.Short);
            toast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
            toast.ShowVeryShortly();
        });

        private void ChangeCategory(int categoryId)
        {
            // Values below 1 are stored as 1, so 0 or -3 becomes 1, while the CopyThat reply below
            // still carries the value as received.
            this.category = categoryId < 1 ? 1 : categoryId;
            Task.Run(async () => {
                if (this.rtcConnected) {
                    //这里里面不需要判断长链成功了才发送，可以让接收端来判断本地长链是否成功。
                    await this.connection.InvokeAsync("SendMessageToUserById", Settings.Current.InspectorId, "CopyThat", $"{{\"CategoryId\":{categoryId}}}");
                }
            });
            Log.Info("=======", $"座席端已经设置照片类型“{categoryId}”");
        }

        /// <summary>
        /// 设置引导图片
        /// </summary>
        /// <param name="picId">Pic identifier.</param>
        private void SetGuidePic(int picId)
        {
            Log.Info("=======", $"座席端指示引导图“{picId}”");
            var path = Path.Combine(this.FilesDir.AbsolutePath, $"{picId}.png");
            // Only pictures cached by OnCreate can be shown; an unknown id is logged and the
            // previous guide image stays in place.
            if (!File.Exists(path)) {
                Log.Info("=======", $"座席端指示的引导图“{picId}”不存在");
                return;
            }
            Log.Info("=======", "座席端指示引导图path“" + path + "”");
            // The file is decoded on the calling thread, and only setting the image is posted to
            // the UI thread.
            Bitmap bitmap = BitmapFactory.DecodeFile(path);
            Log.Info("=======", $"座席端指示引导图生成bitmap");
            this.RunOnUiThread(() => {
                this.FindViewById<ImageView>(Resource.Id.evidence_guide).SetImageBitmap(bitmap);
            });
        }

        /// <summary>
        /// 向服务器进行登记请求
        /// </summary>
        private void SessionIn()
        {
            //声明接收登记结果SessionInResult类
            SessionInResult result = null;
            //判断权限
            var granted = this.REQUEST_PERMISSIONS.Select((permission) => ContextCompat.CheckSelfPermission(this, permission) == Permission.Granted).All((granted) => granted);

            // OnCreate has already returned when permissions are missing, so this check repeats
            // the one done there.
            if (granted) {
                Task.Run(async () => {
                    try {
                        result = await RestAPI.Core.SessionIn();
                        Settings.Current.CaseId = result?.CaseId;
                        Settings.Current.RegistNo = result?.RegistNo;
                        // A negative WaitingCount marks a case already assigned to an agent. The
                        // call then restarts with the stored InspectorId and a reconnect notice. A
                        // null result makes this comparison false.
                        if (result?.WaitingCount < 0) {
                            // Without both a CaseId and a stored InspectorId there is nothing to
                            // reconnect to, so only a failure toast is shown.
                            if (Settings.Current.CaseId.IsNullOrWhiteSpace() || Settings.Current.InspectorId.IsNullOrWhiteSpace()) {
                                this.RunOnUiThread(() => {
                                    var toast = Toast.MakeText(this, "连接坐席失败，请稍后重试", ToastLength.Short);
                                    toast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
                                    toast.ShowVeryShortly();
                                });
                                return;
                            }
                            this.SetInspectorId(Settings.Current.InspectorId, true);
                            return;
                        }
                        // With a null result, result.CaseId throws here, and the general catch
                        // below shows "connection failed".
                        Log.Info("=======", $"在服务端登记等待 CaseId:{result.CaseId}  WaitingCount:{result.WaitingCount}");
                        this.RunOnUiThread(() => {
                            this.FindViewById<TextView>(Resource.Id.connect_waitting).Text = $"目前有{result?.WaitingCount}个人在等待，请稍候.客服人员会尽快接通你的视频..";
                        });
                    }
                    catch (ApiException ex) {
                        // The server's message when the body is an ApiError JSON; any other body
                        // gives an empty message.
                        ApiError error = null;
                        // A body that is not ApiError JSON raises JsonException, which is ignored,
                        // so the toast text is empty.
                        try { error = JsonConvert.DeserializeObject<ApiError>(ex.Content ?? ""); } catch (JsonException) { }
                        this.RunOnUiThread(() => {
                            var toast = Toast.MakeText(this, error?.message ?? "", ToastLength.Short);
                            toast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
                            toast.ShowVeryShortly();
                        });
                        // A server rejection ends the page through Disconnect; other errors only
                        // show a toast and leave the page open.
                        this.Disconnect(string.Empty, false);
                    }
                    catch {
                        this.RunOnUiThread(() => {
                            var toast = Toast.MakeText(this, "连接坐席失败", ToastLength.Short);
                            toast.SetGravity(GravityFlags.Center, 0, 0);//相对于屏幕中间
                            toast.ShowVeryShortly();
                        });
                    }
                });
            }
        }
        /// <summary>
        /// 回复服务端的Ping消息
        /// </summary>
        private void Pang(string message)
        {
            // The reply goes to the current agent with the ping text and the local time appended.
            Task.Run(async () => {
                Android.Util.Log.Info("=======", $"Pang!{message}+at:{DateTime.Now}+to:{Settings.Current.InspectorId}");
                await this.connection.InvokeAsync("SendMessageToUserById", Settings.Current.InspectorId, "Pang", message + DateTime.Now);//调用远程过程调用
            });
        }
        /// <summary>
        /// 视频连接后，通知服务端开始PING，以保持长链接
        /// </summary>
        private void StartPing(string message = "")
        {
            Task.Run(async () => {
                // The agent is asked to start pinging; the current time is appended to the
                // message, which is empty by default.
                await this.connection.InvokeAsync("SendMessageToUserById", Settings.Current.InspectorId, "StartPing", message + DateTime.Now);
            });
        }
        /// <summary>
        /// 设置当前证据指引页面
        /// </summary>
        /// <param name="message"></param>
        private void EvidenceSuggestion(string message)
        {
            // Telemetry is sent first in the background; the dialog opens on the UI thread right
            // away.
            Task.Run(async () => {
                var info = GetAppInfo("EvidenceSuggestion");
                info.DetailInfo.SendOn = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Log.Info("=====", info.ToString());
                try {
                    await RestAPI.Core.UploadAppInfo(info);
                } catch {
                    info.DetailInfo.Delay++;
                    info.DetailInfo.Waitting = this.infoQueue.Count;
                    this.infoQueue.Enqueue(info);
                }
            });

            this.RunOnUiThread(() => {
                // The text is stored before the dialog is shown so GetEviMessage can parse it.
                this.eviMessage = message;
                var callDialog = new EviDialogFragment();
                callDialog.Show(FragmentManager, "EviDialog");
            });
        }

        public void Positive()
        {
            // Shows the signature layout that OnSignatureClicked hides after saving.
            FindViewById<RelativeLayout>(Resource.Id.layout_photo).Visibility = ViewStates.Visible;
        }

        public EviMessage GetEviMessage()
        {
            // Malformed or null text makes deserialization throw, and null is returned instead.
            try {
                return JsonConvert.DeserializeObject<EviMessage>(this.eviMessage);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// 视频画面支持点击对焦
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public override bool OnTouchEvent(MotionEvent e)
        {
            // Focus needs an engine, no request in the last 2 seconds, and face-autofocus support
            // as reported by the engine.
            if (this.AgoraEngine != null && !this.focusing) {
                if (this.AgoraEngine.IsCameraAutoFocusFaceModeSupported) {
                    this.focusing = true;
                    // The touch point is scaled from screen pixels to video pixels. With a
                    // 1920×1080 screen and 640×360 video, a touch at (960, 540) maps to (320,
                    // 180).
                    var focus_pointX = e.RawX / this.screenWidth * this.videoWidth;
                    var focus_pointY = e.RawY / this.screenHeight * this.videoHeight;
                    Log.Warn("=====", $"触摸点为x：{e.RawX} y：{e.RawY}");
                    Log.Warn("=====", $"对焦点为x：{focus_pointX} y：{focus_pointY}");
                    var result = this.AgoraEngine.SetCameraFocusPositionInPreview(focus_pointX, focus_pointY);
                    // A continuation clears the flag after 2 seconds, which limits focus requests
                    // to one per 2 seconds.
                    Task.Delay(2000).ContinueWith(_ => this.focusing = false);
                    Log.Warn("=====", $"对焦：{result == 0}");
                }
            }
            // Returning true marks every touch as handled, focused or not.
            return true;
        }

        internal void OnLastmileQuality(int quality)
        {
            // Stored and later copied into each telemetry record by GetAppInfo.
            this.signalQuality = quality;
        }

        private AppInfoCmd GetAppInfo(string operation)
        {
            // ChargeLevel is a fraction from 0 to 1, multiplied by 100 and truncated, so 0.857
            // gives 85. NetworkAccess is stored as its enum number.
            var info = new AppInfo() {
                Operation = operation,
                AppVersion = this.PackageManager.GetPackageInfo(this.PackageName, 0).VersionName,
                OsVersion = Build.VERSION.SdkInt.ToString(),
                DeviceBrand = Build.Brand,
                DeviceModel = Build.Model,
                Battery = (int)(Battery.ChargeLevel * 100),
                NetworkAccess = (int)Connectivity.NetworkAccess,
                AgoraQuality = this.signalQuality,
                CreatedOn = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            // The record is tagged with the CaseId at creation, so queued retries keep the case
            // they were made for.
            return new AppInfoCmd() {
                CaseId = Settings.Current.CaseId,
                DetailInfo = info
            };
        }
    }
}
