/*
 * Shows an attachment image fetched from the server and lets the user save its raw bytes to the
 * public Pictures directory. OnCreate reads the path from the launching intent. It disables the
 * save button when the path is blank or a permission is missing. When a path is present, it starts
 * a background fetch that fills the bytes and bitmap fields and then shows the bitmap on the UI
 * thread. The save handler writes those stored bytes to a file, broadcasts a media scan and
 * reports the outcome with a toast, so it relies on the fetch having filled the bytes.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace SmartDS.Droid
{
    [Activity(Label = "ClaimFormActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait )]
    public class ClaimFormActivity : Activity
    {
        /// <summary>
        /// Decoded image, written by the background fetch and read on the UI thread to fill the
        /// image view.
        /// </summary>
        private Bitmap bm;
        /// <summary>
        /// Raw response body kept for saving; it stays null until the fetch has read it.
        /// </summary>
        private Byte[] bytes;
        /// <summary>
        /// Set once in OnCreate; the save handler takes only its file-name part for the saved file.
        /// </summary>
        private string attachmentPath;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // RequestWindowFeature has to run before SetContentView, since Android rejects window
            // features once content is set.
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.activity_claim_form);

            // The "url" extra is the attachment path for both the image fetch and the saved file
            // name.
            attachmentPath = Intent.GetStringExtra("url");

            // Without a path the save button is disabled and nothing is fetched.
            if (string.IsNullOrWhiteSpace(attachmentPath))
            {
                RunOnUiThread(() =>
                {
                    var btnSave = FindViewById<Button>(Resource.Id.btn_save_album);
                    btnSave.Text = "暂时不可下载";
                    btnSave.SetBackgroundColor(new Color(116, 118, 151));
                    btnSave.Enabled = false;
                    return;

                });
                // This return ends OnCreate; the return inside the lambda above only ends that
                // lambda.
                return;
            }

           


            // All three must be granted for saving to stay enabled; a single denial counts as not
            // granted.
            var REQUEST_PERMISSIONS = new string[] { Android.Manifest.Permission.WriteExternalStorage,
            Android.Manifest.Permission.Internet,
            Android.Manifest.Permission.AccessNetworkState
            };


           // Missing permissions only disable saving; the image is still fetched and shown.
           var permissionsGranted = REQUEST_PERMISSIONS.Select(permission => Android.Support.V4.Content.ContextCompat.CheckSelfPermission(Android.App.Application.Context, permission) == Permission.Granted).All(granted => granted);
            if (!permissionsGranted)
            {

                RunOnUiThread(() =>
                {

                    Toast toast = Toast.MakeText(this, "应用没有获取到必须的权限,不能保存照片!", ToastLength.Short);
                    toast.SetGravity(GravityFlags.Center, 0, 0);
                    toast.ShowVeryShortly();


                    var btnSave = FindViewById<Button>(Resource.Id.btn_save_album);
                    btnSave.Text = "应用无存储权限";
                    btnSave.SetBackgroundColor(new Color(116, 118, 151));
                    btnSave.Enabled = false;
                });
            }

            // The fetch runs off the UI thread, so the image view is only touched inside
            // RunOnUiThread.
            Task.Run(async () =>
            {

                // The body is read twice, once as bytes for saving and once as a stream for
                // decoding.
                var response = await RestAPI.getPic.GetEvipic(attachmentPath);
                bytes = await response.Content.ReadAsByteArrayAsync();
                using var stream_bm = await response.Content.ReadAsStreamAsync();
                // BitmapFactory.DecodeStream returns null when the data cannot be decoded as an
                // image.
                bm = BitmapFactory.DecodeStream(stream_bm);
                RunOnUiThread(() =>
                {
                    var iv = FindViewById<ImageView>(Resource.Id.iv_claim_form);
                    iv.SetImageBitmap(bm);

                });



            });
        }

        /// <summary>
        /// Bound by name from the layout's onClick attribute through Export, so the exported name
        /// must stay as it is.
        /// </summary>
        [Java.Interop.Export("OnLinearLayoutBackClicked")]
        public void OnLinearLayoutBackClicked(View view)
        {
            Finish();
        }

        [Java.Interop.Export("OnBtnSaveAlbumClicked")]
        public void OnBtnSaveAlbumClicked(View view)
        {
            // The write runs on a background thread; any exception in it, including one from a
            // null bytes array, lands in the catch below.
            Task.Run(async () =>
            {
                try {

                    // The file is named "zds-" plus the attachment's file name in the public
                    // Pictures directory.
                    var pic = new Java.IO.File(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures), "zds-" + System.IO.Path.GetFileName(attachmentPath));
                    // FileMode.Create replaces an existing file of the same name, so saving the
                    // same attachment twice keeps only the latest copy.
                    var fileStream = new FileStream(pic.Path, FileMode.Create, FileAccess.Write);
                    await fileStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                    fileStream.Flush();
                    fileStream.Close();

                    // The media-scan broadcast makes the new file visible in the gallery.
                    var intent = new Intent(Intent.ActionMediaScannerScanFile);
                    intent.SetData(Android.Net.Uri.FromFile(pic));
                    Android.App.Application.Context.SendBroadcast(intent);

                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, under the "ZDS" tag.
                    Android.Util.Log.Error("ZDS", ex.Message);
                    RunOnUiThread(() =>
                    {
                        Toast toast = Toast.MakeText(this, "保存失败，请稍后重试", ToastLength.Short);
                        toast.SetGravity(GravityFlags.Center, 0, 0);
                        toast.ShowVeryShortly();
                    });
                    // Returning here skips the success toast below.
                    return;
                }




                // Reached only when the write and the broadcast both completed without throwing.
                RunOnUiThread(() =>
                {
                    Toast toast = Toast.MakeText(this, "保存成功!", ToastLength.Short);
                    toast.SetGravity(GravityFlags.Center, 0, 0);
                    toast.ShowVeryShortly();


                });

            });

        }




    }
}
