/*
 * Logs a customer in by phone number or case number and moves to the customer screen on success.
 * The button starts DoLoginAsync on a background task, and that method posts each UI change to the
 * UI thread, stores the token, its expiry and the account in the shared settings, and turns any
 * failure into a toast. The account field is prefilled from the saved account, which a smartds
 * link or an earlier login may have set.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Android.Widget;
using Android.Views;
using System.Threading.Tasks;
using Refit;
using System.Net.Http;
using Newtonsoft.Json;
using SmartDS.Helpers;
using SmartDS.ApiModels;

namespace SmartDS.Droid
{

    [Activity(Label = "LoginActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class LoginActivity : Activity
    {
        #region Fields

        private Button btnLogin;
        private EditText editAccount;

        #endregion


        #region 生命周期
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView(Resource.Layout.loginLayout);

            btnLogin = FindViewById<Button>(Resource.Id.btnLogin);
            editAccount = FindViewById<EditText>(Resource.Id.edit_account);

            editAccount.Text = Settings.Current.Account;
            //限制显示 只允许输入数字
            editAccount.SetRawInputType(Android.Text.InputTypes.ClassNumber);

            // The installed VersionName shown under the form is the same value that
            // CustomerActivity compares against the server.
            var version = PackageManager.GetPackageInfo(PackageName, 0).VersionName;
            FindViewById<TextView>(Resource.Id.textViewVersion).Text = "版本:" + version;


        }


        #endregion


        #region 菜单点击事件

        [Java.Interop.Export("OnBtnLoginClicked")]
        public void OnBtnLoginClicked(View view)
        {
            var account = editAccount.Text;
            // An empty or whitespace-only entry is refused here, before any background work
            // starts.
            if (account.IsNullOrWhiteSpace())
            {
                RunOnUiThread(() =>
                {
                    var toast = Toast.MakeText(this, "手机号码或者案件号不能为空", ToastLength.Long);
                    toast.SetGravity(GravityFlags.Center, 0, 0);
                    toast.ShowVeryShortly();
                });
                return;
            }

            Task.Run(DoLoginAsync);
        }



        #endregion


        #region Methods

        private async Task DoLoginAsync()
        {
            RunOnUiThread(() =>
            {
                btnLogin.Text = "正在登录...";
            });

            var account = this.editAccount.Text;

            try
            {
                //用户登录
                LoginResult result;
                // An entry that passes IsNumber and has exactly 11 characters is treated as a
                // phone number; any other entry, such as 10 digits or one with letters, goes to
                // case-number login.
                if (account.IsNumber() && account.Length == 11)
                {
                    //手机号登录
                    result = await RestAPI.Core.LoginByPhone(new MobilePhoneLoginCmd { MobilePhone = account }).ConfigureAwait(false);
                }
                else
                {
                    //案件号登录
                    result = await RestAPI.Core.LoginByRegistno(new RegistNoLoginCmd { RegistNo = account }).ConfigureAwait(false);
                }

                //登录成功后都会得到token
                Settings.Current.JWToken = "Bearer " + result.Token;
                // The stored token already carries its Bearer prefix, and ExpiresIn counts seconds
                // from now, so 3600 gives an expiry one hour after login in local time.
                Settings.Current.ExpiresIn = DateTime.Now.AddSeconds(result.ExpiresIn);
                Settings.Current.Account = account;

                //跳转到客户界面
                Intent intent = new Intent(this, typeof(CustomerActivity));
                intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
                StartActivity(intent);
            }
            catch (Exception ex)
            {

                // A refusal's body carries the server's message; a network failure has no body.
                ApiError error = null;
                // Only an ApiException has Content; any other exception yields an empty string,
                // which deserializes to null. Unparseable text also leaves error null once the
                // JsonException is swallowed, so both cases fall back to the generic message.
                try { error = JsonConvert.DeserializeObject<ApiError>((ex as ApiException)?.Content ?? ""); } catch (JsonException) { }
                string message = error?.message ?? "登录遇到错误,请稍后再试";

                RunOnUiThread(() =>
                {
                    var toast = Toast.MakeText(this, message, ToastLength.Long);
                    toast.SetGravity(GravityFlags.Center, 0, 0);
                    toast.ShowVeryShortly();
                });
            }
            // The button label is restored after both success and failure.
            RunOnUiThread(() =>
            {
                btnLogin.Text = "登录";
            });
}

#endregion
    }
}
