/*
 * Tests the self-update. Each case installs an older package, then serves a newer one built by an
 * external Python script with a chosen package name, version and signature, and taps update. The
 * printed intents, toasts and the "app: no activity left" line show whether the package reached
 * the installer and how the update screen ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SmartDS.Tests
{
    /// <summary>Job 10: the self-update.</summary>
    public class UpdateTests
    {
        /// <summary>An APK made by stubs/make-apk.</summary>
        static void Apk(string path, string package, string version, string signature)
        {
            // Walks up from the test output folder until it finds stubs/make-apk.
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "make-apk"))) dir = Path.GetDirectoryName(dir);
            using var make = Process.Start("python3", new[] { Path.Combine(dir, "stubs", "make-apk"), path, package, version, signature });
            make.WaitForExit();
            // A non-zero exit from the script fails the test before the app runs.
            Assert.Equal(0, make.ExitCode);
        }

        static Run Newer(string package, string signature, string sdk = "28")
        {
            // Both versions are set to 1.0.8 so the boot lands on UpdateActivity. The installed
            // package is 1.0.7, signed with company-key, and the served one goes into the server's
            // data folder under the name AndroidUrl points to. The caller must dispose the
            // returned run.
            var run = new Run("--ServerInfo:AndroidVer=1.0.8", "--ServerInfo:Android2bVer=1.0.8");
            run.State.Info.AndroidUrl = run.Url + "/zds-1.0.8.apk";
            Apk(run.File("data/app/smartds.droid/base.apk"), "smartds.droid", "1.0.7", "company-key");
            Apk(run.File("server/zds-1.0.8.apk"), package, "1.0.8", signature);
            // The SDK level is set before Boot, so the whole update runs at that level.
            run.Do("set sdk " + sdk);
            run.Boot();
            run.Expect("activity: UpdateActivity");
            run.Do("tap btn_update");
            return run;
        }

        /// <summary>From API 24 the installer gets a content URI, below it a file URI.</summary>
        [Theory]
        [InlineData("28", "content://smartds.droid.fileprovider/")]
        [InlineData("23", "file://{root}/")]
        public void Updating_downloads_the_package_and_hands_it_to_the_installer(string sdk, string uri)
        {
            using var run = Newer("smartds.droid", "company-key", sdk);
            // Waits for this status line before looking for the install intent.
            run.Expect("status 8");
            run.Expect("intent: android.intent.action.VIEW " + uri.Replace("{root}", run.Root) + "storage/emulated/0/Android/data/smartds.droid/files/zds/zds.apk application/vnd.android.package-archive");
        }

        [Theory]
        [InlineData("smartds.droid", "another-key")]
        [InlineData("other.package", "company-key")]
        public void A_package_of_another_signature_or_name_is_not_installed(string package, string signature)
        {
            using var run = Newer(package, signature);
            run.Expect("安装包签名不一致");
            // No intent of any kind may have been printed.
            Assert.DoesNotContain("intent:", run.Log);
        }

        [Fact]
        public void Update_stops_when_not_needed_without_an_address_or_permissions_and_on_cancel()
        {
            using var run = new Run("--ServerInfo:Android2bVer=1.0.8");
            // AndroidVer "1" means no newer package is available. Tapping update then tells the
            // user to restart, and the app closes.
            run.State.Info.AndroidVer = "1";
            run.Boot();
            run.Expect("activity: UpdateActivity");
            run.Do("tap btn_update");
            run.Expect("toast: 请重新启动应用");
            run.Expect("app: no activity left");

            // With AndroidVer at 1.0.8 but no AndroidUrl set, there is no address to download
            // from.
            run.State.Info.AndroidVer = "1.0.8";
            run.Restart();
            run.Expect("activity: UpdateActivity");
            run.Do("tap btn_update");
            run.Expect("toast: 无法从服务端获取更新");
            run.Expect("app: no activity left");

            run.Restart();
            run.Expect("activity: UpdateActivity");
            // Turning off the camera permission is enough to stop the update.
            run.Do("set permission android.permission.CAMERA off", "tap btn_update");
            run.Expect("toast: 必须获取必要的权限才能继续操作");
            run.Expect("app: no activity left");

            run.Restart();
            run.Expect("activity: UpdateActivity");
            run.Do("tap btn_cancel_update");
            run.Expect("toast: 请更新应用后继续使用");
            run.Expect("app: no activity left");
        }

        [Fact]
        public void Offline_the_update_screen_says_so_and_hides_its_options()
        {
            using var run = new Run("--ServerInfo:Android2bVer=1.0.8");
            // The network is turned off before Boot, so the update screen is built offline.
            run.Do("set network none");
            run.Boot();
            run.Expect("activity: UpdateActivity");
            var shown = run.Screen();
            Assert.Contains("txt_result \"你似乎网络状态不佳，请关闭应用，连接网络后再试。\"", shown);
            Assert.Contains("LinearLayout #lly_options invisible", shown);
        }
    }
}
