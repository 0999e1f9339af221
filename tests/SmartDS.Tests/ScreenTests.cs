/*
 * End-to-end tests for the screens. Each builds its own Run, steps the phone through console
 * commands and waits on printed lines or screen dumps. Some tests change the server between steps
 * by editing its State, by stopping it, or by restarting it on a new port, to check how the app
 * reacts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SmartDS.Tests
{
    /// <summary>Jobs 1–9 and 16: start, deep link, login, documents, saving, logout, call gate, help, App Center.</summary>
    public class ScreenTests
    {
        /// <summary>
        /// Renders a UTC time the way the list prints it. "2026-12-01T02:30:00Z" parses to local
        /// time, goes back to 02:30 UTC, then becomes local again, so a UTC+8 machine gives
        /// "2026-12-01 10:30".
        /// </summary>
        static string Local(string utc) => DateTime.Parse(utc).ToUniversalTime().ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        [Fact]
        public void Start_goes_to_login_and_a_later_start_of_app_and_server_reuses_the_saved_token()
        {
            using var run = new Run();
            run.LogIn();
            // The server stops and comes back with fresh State on a new port. Restart keeps the
            // phone's files, so reaching CustomerActivity without logging in shows the saved token
            // is reused.
            run.Server.StopAsync().Wait();
            run.StartServer();
            run.Restart();
            run.Expect("activity: CustomerActivity");
            // Five rows are the documents the server seeds for the default phone number.
            run.Screen(s => s.Contains("rows=5"));
        }

        [Fact]
        public void Start_goes_to_update_for_a_newer_required_version_or_no_server_and_to_login_for_an_older_one_or_once_the_token_expired()
        {
            // A required version of 1.0.8 sends the app to update, and lowering it to "1" sends it
            // to login.
            using (var run = new Run("--ServerInfo:Android2bVer=1.0.8"))
            {
                run.Boot();
                run.Expect("activity: UpdateActivity");
                run.State.Info.Android2bVer = "1";
                run.Restart();
                run.Expect("activity: LoginActivity");
                // Nothing listens on port 1, so the server is unreachable. This variable stays
                // changed until the next Run's StartServer sets it again.
                Environment.SetEnvironmentVariable("SMARTDS_API_URL", "http://127.0.0.1:1");
                run.Restart();
                run.Expect("activity: UpdateActivity");
            }
            using (var run = new Run("--TokenSeconds=1"))
            {
                run.LogIn();
                // A one-second token lifetime plus 1.5 s of sleep makes the saved token expire
                // before the restart.
                Thread.Sleep(1500);
                run.Restart();
                run.Expect("activity: LoginActivity");
            }
        }

        [Fact]
        public void A_link_puts_its_account_into_the_login_field_unless_it_is_one_character()
        {
            using var run = new Run();
            run.Do("open smartds://phonenum/13800000000");
            run.Expect("activity: LoginActivity");
            Assert.Contains("edit_account \"13800000000\"", run.Screen());
            // The one-character case id "7" leaves the account from the earlier link in the field.
            run.Do("open smartds://caseid/7");
            run.Expect("activity: LoginActivity");
            Assert.Contains("edit_account \"13800000000\"", run.Screen());
            run.Do("open smartds://caseid/R440100202602");
            run.Expect("activity: LoginActivity");
            Assert.Contains("edit_account \"R440100202602\"", run.Screen());
        }

        [Fact]
        public void Logging_in_by_phone_saves_the_token_and_shows_the_documents()
        {
            using var run = new Run();
            run.LogIn();
            // The token is saved with its "Bearer " prefix, and its expiry lies at least 59
            // minutes ahead.
            Assert.StartsWith("Bearer ", SmartDS.Helpers.Settings.Current.JWToken);
            Assert.True(SmartDS.Helpers.Settings.Current.ExpiresIn > DateTime.Now.AddMinutes(59));
            run.Screen(s => s.Contains("rows=5"));
        }

        [Fact]
        public void Login_refusals_and_network_failures_show_a_toast_and_a_registration_number_logs_in()
        {
            using var run = new Run();
            run.Boot();
            run.Expect("activity: LoginActivity");
            // Three failures in turn: an empty field, a number with no cases, and a stopped
            // server. After each, the button label must be back to 登录.
            run.Do("tap btnLogin");
            run.Expect("toast: 手机号码或者案件号不能为空");
            run.Do("type edit_account 13700000000", "tap btnLogin");
            run.Expect("toast: 该手机号码没有待处理的案件");
            // Screen retries until the 正在登录 text is gone before the label is checked.
            Assert.Contains("btnLogin \"登录\"", run.Screen(s => !s.Contains("正在登录")));
            run.Server.StopAsync().Wait();
            run.Do("tap btnLogin");
            run.Expect("toast: 登录遇到错误,请稍后再试");
            Assert.Contains("btnLogin \"登录\"", run.Screen(s => !s.Contains("正在登录")));
            // The restarted server has a new port, and the registration number R440100202601 logs
            // in.
            run.StartServer();
            run.Do("type edit_account R440100202601", "tap btnLogin");
            run.Expect("activity: CustomerActivity");
        }

        [Fact]
        public void The_documents_list_shows_type_registration_and_local_time_and_pulling_reloads()
        {
            using var run = new Run();
            run.LogIn();
            var shown = run.Screen(s => s.Contains("rows=5"));
            // A row shows type, registration number and local time, separated by " | ".
            Assert.Contains($"定损单 | R440100202601 | {Local("2026-12-01T02:30:00Z")}", shown);
            foreach (var name in new[] { "查勘单", "责任协议书", "转账授权", "补充资料单" }) Assert.Contains(name, shown);
            // Adds a sixth document on the server directly, then pulls. The wait ends only when
            // six rows show and the refreshing flag is gone.
            run.State.Seed.Documents.Add(new Server.Document("C1001", 2, DateTime.UtcNow, "doc-survey.png"));
            run.Do("pull swipeRefreshLayout");
            run.Screen(s => s.Contains("rows=6") && !s.Contains("refreshing"));
        }

        [Fact]
        public void No_documents_or_no_server_show_the_no_data_image()
        {
            using var run = new Run();
            // This number has no documents, so the list is hidden. The trailing newline after
            // #image_nodata means no state such as "invisible" follows it, so the image is
            // visible.
            run.LogIn("13900000000");
            Assert.Contains("ListView #listView invisible", run.Screen(s => s.Contains("#image_nodata\n")));
            run.Server.StopAsync().Wait();
            run.Do("pull swipeRefreshLayout");
            run.Expect("toast: 网络异常。");
            Assert.Contains("ImageView #image_nodata\n", run.Screen());
        }

        [Fact]
        public void A_document_opens_as_its_picture_and_back_returns_to_the_list()
        {
            using var run = new Run();
            run.LogIn();
            run.Screen(s => s.Contains("rows=5"));
            // Row 4 has no picture yet and gives a toast; row 0 opens its picture at 120x160.
            run.Do("item listView 4");
            run.Expect("toast: 电子单据尚未生成，请稍后再试");
            run.Do("item listView 0");
            run.Expect("activity: ClaimFormActivity");
            run.Screen(s => s.Contains("iv_claim_form img=120x160"));
            run.Do("tap layout_back");
            run.Expect("activity: CustomerActivity");
        }

        [Fact]
        public void Saving_writes_exactly_the_served_picture_over_an_older_longer_one()
        {
            using var run = new Run();
            run.LogIn();
            run.Screen(s => s.Contains("rows=5"));
            var saved = run.File("storage/emulated/0/Pictures/zds-doc-determine.png");
            Directory.CreateDirectory(Path.GetDirectoryName(saved));
            // A 5000-byte file is already at the target path. The byte-for-byte check below proves
            // no leftover bytes remain after the save.
            File.WriteAllBytes(saved, new byte[5000]);
            run.Do("item listView 0");
            run.Screen(s => s.Contains("img=120x160"));
            run.Do("tap btn_save_album");
            run.Expect("broadcast: android.intent.action.MEDIA_SCANNER_SCAN_FILE file://" + saved);
            run.Expect("toast: 保存成功!");
            // Compared with the copy of the served picture in the test output's "files" folder.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "files", "doc-determine.png")), File.ReadAllBytes(saved));
        }

        [Fact]
        public void Without_storage_permission_the_save_button_is_disabled()
        {
            using var run = new Run();
            run.LogIn();
            run.Screen(s => s.Contains("rows=5"));
            // The permission is turned off before the document opens, so the save button is
            // disabled when the screen is built.
            run.Do("set permission android.permission.WRITE_EXTERNAL_STORAGE off", "item listView 0");
            Assert.Contains("btn_save_album \"应用无存储权限\" disabled", run.Screen(s => s.Contains("img=120x160")));
        }

        [Fact]
        public void Logging_out_clears_the_account_and_the_next_start_goes_to_login()
        {
            using var run = new Run();
            run.LogIn();
            run.Do("tap btnLogout");
            run.Expect("activity: LoginActivity");
            Assert.Contains("edit_account \"\"", run.Screen());
            run.Restart();
            run.Expect("activity: LoginActivity");
        }

        [Fact]
        public void The_call_button_opens_the_video_call()
        {
            using var run = new Run();
            run.LogIn();
            run.Screen(s => s.Contains("rows=5"));
            run.Do("tap btnGoRoom");
            run.Expect("activity: RoomActivity");
        }

        [Fact]
        public void The_call_gate_refuses_a_poor_network_or_an_old_app_and_asks_on_a_low_battery()
        {
            using var run = new Run();
            run.LogIn();
            // The signal label starts at #008000. Quality 5 turns it #FF4500 and blocks the call;
            // quality 2 gives #ADFF2F and passes the network check.
            Assert.Contains("textViewSignal \"网络\" bg=#008000", run.Screen(s => s.Contains("rows=5") && s.Contains("bg=#008000")));
            run.Do("set quality 5");
            run.Screen(s => s.Contains("textViewSignal \"网络\" bg=#FF4500"));
            run.Do("tap btnGoRoom");
            run.Expect("toast: 当前网络环境太差，不能进行视频通话");
            run.Do("set quality 2");
            run.Screen(s => s.Contains("textViewSignal \"网络\" bg=#ADFF2F"));
            // A required version of 1.0.8 refuses the call, while 1.0.7 passes the version check.
            run.State.Info.Android2bVer = "1.0.8";
            run.Do("tap btnGoRoom");
            run.Expect("toast: 应用版本太低，请重启升级应用。");
            run.State.Info.Android2bVer = "1.0.7";
            // Battery 0.3 raises the low-battery dialog. 取消 stays on the documents and 继续 enters
            // the room.
            run.Do("set battery 0.3", "tap btnGoRoom");
            run.Expect("dialog: 电量不足");
            run.Do("tap 取消");
            Assert.Contains("activity: CustomerActivity", run.Screen());
            run.Do("tap btnGoRoom");
            run.Expect("dialog: 电量不足");
            run.Do("tap 继续");
            run.Expect("activity: RoomActivity");
        }

        [Fact]
        public void Help_shows_the_help_page_and_back_returns()
        {
            using var run = new Run();
            run.LogIn();
            run.Do("tap btnWorkflow");
            run.Expect("activity: HelpActivity");
            // The help page loads the address held in the server's info.
            Assert.Contains("workflowView url=https://help.example/flow.html", run.Screen());
            run.Do("tap layout_back");
            run.Expect("activity: CustomerActivity");
        }

        [Fact]
        public void The_main_activity_starts_app_center()
        {
            using var run = new Run();
            // Starting MainActivity directly, without Boot, must start the two App Center
            // services.
            run.Do("start MainActivity");
            run.Expect("appcenter: started Analytics, Crashes");
        }
    }
}
