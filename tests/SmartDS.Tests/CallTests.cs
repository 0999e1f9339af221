/*
 * Drives the app through its video-call screen. Each test builds a Run, enters RoomActivity, then
 * acts as the seat by calling run.Seat with a method name and a JSON body, and reads back through
 * run.SeatLog(Case) what the app reported: the online flag, messages, uploads and app-info
 * records. The helpers build on each other: Call enters the room and waits for the hub connection,
 * and Seated also waits for the check-in and assigns inspector "insp7" so the channel is joined.
 * Sent and Upload poll the seat log. Assertions use screen dumps, the app's log lines (toast,
 * activity, agora) and files reached through run.File.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace SmartDS.Tests
{
    /// <summary>Jobs 11–15: the video call, evidence photos, the signature, call controls and operation records.</summary>
    public class CallTests
    {
        /// <summary>
        /// Every seat call and seat-log read uses this case, and the call's channel carries the
        /// same name ("joined channel C1001").
        /// </summary>
        const string Case = "C1001";

        /// <summary>Logs in and enters the call; returns once the app is checked in and connected to the hub.</summary>
        static Run Call(Run run = null, bool connects = true)
        {
            // Without a Run, a fresh one is created and logged in. Passing one in lets a test
            // prepare its own state or enter the call again after leaving it.
            if (run == null) { run = new Run(); run.LogIn(); }
            // Waits for the case list to show either rows or the no-data image before tapping, so
            // the tap lands on a ready screen.
            run.Screen(s => s.Contains("rows=") || s.Contains("#image_nodata\n"));
            run.Do("tap btnGoRoom");
            run.Expect("activity: RoomActivity");
            // Pass connects false for paths where the app closes the call before it connects,
            // since waiting for online would only time out.
            if (connects) run.Until(() => run.SeatLog(Case).GetProperty("online").GetBoolean(), "the hub connection");
            return run;
        }

        static Run Seated(Run run = null)
        {
            run = Call(run);
            // The inspector is assigned only after the check-in text appears, so InspectorId
            // reaches an app that has already registered.
            run.Expect("在服务端登记等待");
            // The body is JSON text, so a string argument keeps its quotes.
            run.Seat(Case, "InspectorId", "\"insp7\"");
            run.Expect("agora: joined channel C1001");
            return run;
        }

        static JsonElement Sent(Run run, string method)
        {
            // A default JsonElement and LastOrDefault with no match are both Undefined, so the
            // poll repeats until a message of that method exists. Taking the last match returns
            // the newest one when a method is sent more than once, such as a second Reconnect.
            JsonElement found = default;
            run.Until(() => (found = run.SeatLog(Case).GetProperty("messages").EnumerateArray()
                .LastOrDefault(m => m.GetProperty("method").GetString() == method)).ValueKind != JsonValueKind.Undefined, "the seat getting " + method, 10000);
            return found;
        }

        static JsonElement Upload(Run run, int count)
        {
            // count is 1-based. The test waits until at least count uploads exist, then returns
            // the one at index count - 1.
            run.Until(() => run.SeatLog(Case).GetProperty("uploads").GetArrayLength() >= count, "upload " + count);
            return run.SeatLog(Case).GetProperty("uploads")[count - 1];
        }

        [Fact]
        public void A_call_checks_in_and_the_seat_taking_it_joins_the_channel()
        {
            using var run = Call();
            // A case that is first to check in sees zero people waiting.
            Assert.Contains("目前有0个人在等待", run.Screen(s => s.Contains("目前有")));
            run.Seat(Case, "InspectorId", "\"insp7\"");
            run.Expect("agora: joined channel C1001 as ");
            // StartPing addressed to insp7 shows that the app took up the inspector id it was
            // pushed.
            Assert.Equal("insp7", Sent(run, "StartPing").GetProperty("to").GetString());
            var shown = run.Screen(s => s.Contains("坐席正在为您服务") && s.Contains("local: ") && !s.Contains("local: 0"));
            Assert.Contains("Button #btn_capture \"拍照\"\n", shown);
            Assert.Contains("Button #btn_light \"手电筒\"\n", shown);
            // The shutter sound and the guide pictures below are expected in the app's files
            // directory after entering the call.
            Assert.True(File.Exists(run.File("data/data/smartds.droid/files/shutter.mp3")));
            Assert.True(File.Exists(run.File("data/data/smartds.droid/files/1.png")) && File.Exists(run.File("data/data/smartds.droid/files/2.png")));
        }

        [Fact]
        public void Seat_pushes_show_the_queue_tips_and_guide_pictures_and_are_answered()
        {
            using var run = Call();
            run.Expect("在服务端登记等待");
            // A pushed waiting count replaces the queue text, here 3.
            run.Seat(Case, "WaittingNum", "3");
            run.Screen(s => s.Contains("目前有3个人在等待"));
            run.Seat(Case, "InspectorId", "\"insp7\"");
            run.Expect("agora: joined channel C1001");
            run.Seat(Case, "TipMessage", "\"请拍车头\"");
            run.Expect("toast: 请拍车头");
            run.Seat(Case, "CategoryId", "3");
            // CategoryId is acknowledged with CopyThat, whose message echoes the category as JSON.
            Assert.Equal("{\"CategoryId\":3}", Sent(run, "CopyThat").GetProperty("message").GetString());
            run.Seat(Case, "Ping", "\"p1\"");
            // The Pang reply begins with the payload of the Ping it answers.
            Assert.StartsWith("p1", Sent(run, "Pang").GetProperty("message").GetString());
            run.Seat(Case, "GuidePic", "1");
            run.Screen(s => s.Contains("evidence_guide img=64x48"));
        }

        [Fact]
        public void Hanging_up_by_button_or_back_tells_the_seat_and_a_taken_case_reconnects_without_queueing()
        {
            using var run = Seated();
            run.Do("tap btn_disconnect");
            Sent(run, "DisconnectMe");
            run.Expect("agora: left channel");
            run.Expect("activity: CustomerActivity");
            // Entering again for a case that already has an inspector sends Reconnect and leaves
            // the server queue empty.
            Call(run);
            Sent(run, "Reconnect");
            Assert.Empty(run.State.Queue);
            run.Expect("agora: joined channel C1001");
            run.Do("back");
            run.Expect("agora: left channel");
            run.Expect("activity: CustomerActivity");
            // After leaving the room, a network loss must not raise the interruption toast. The
            // pause gives the app time to show it if it would.
            run.Do("set network none");
            Thread.Sleep(500);
            Assert.DoesNotContain("网络连接中断", run.Log);
        }

        [Theory]
        [InlineData("Disconnect", "\"\"")]
        [InlineData("SeatDisconnected", "")]
        public void The_seat_ending_the_call_closes_it(string method, string body)
        {
            using var run = Seated();
            run.Seat(Case, method, body);
            run.Expect("agora: left channel");
            run.Expect("activity: CustomerActivity");
        }

        [Fact]
        public void Without_permissions_or_network_the_call_closes_without_the_file_server_it_goes_on_and_a_lost_network_is_told_and_reconnected()
        {
            using var run = new Run();
            run.LogIn();
            // Without the audio permission the call closes before any connection, hence connects
            // false.
            run.Do("set permission android.permission.RECORD_AUDIO off");
            Call(run, false);
            run.Expect("toast: 应用没有获取到必须的权限,无法连接视频,请在设置中允许.");
            run.Expect("activity: CustomerActivity");
            run.Do("set permission all on", "set network none");
            Call(run, false);
            run.Expect("toast: 没有可用的网络连接.");
            run.Expect("activity: CustomerActivity");
            run.Do("set network internet");
            // Points the file server at port 1, where the downloads fail, while the call still
            // goes ahead.
            Environment.SetEnvironmentVariable("SMARTDS_FILE_URL", "http://127.0.0.1:1");
            Seated(run);
            run.Do("set network none");
            run.Expect("toast: 网络连接中断!");
            run.Do("set network internet");
            // When the network returns, the app sends Reconnect with its case id.
            Assert.Equal("C1001", Sent(run, "Reconnect").GetProperty("message").GetString());
            // With the server stopped, reconnecting fails with a toast, and the room stays open.
            run.Server.StopAsync().Wait();
            run.Do("set network none");
            run.Expect("toast: 网络连接中断!");
            run.Do("set network internet");
            run.Expect("toast: 连接服务器异常,请重新尝试连接.");
            Assert.Contains("activity: RoomActivity", run.Screen());
        }

        [Fact]
        public void A_refused_check_in_closes_the_call()
        {
            using var run = new Run();
            run.LogIn();
            run.Screen(s => s.Contains("rows=5"));
            // Clearing the issued tokens makes the app's token unknown, so its check-in is
            // refused. The test then checks that the refusal closes the room without a crash in
            // the log.
            run.State.Tokens.Clear();
            Call(run, false);
            run.Expect("activity: CustomerActivity");
            Assert.DoesNotContain("E/AndroidRuntime", run.Log);
        }

        [Fact]
        public void A_pushed_evidence_photo_is_stamped_uploaded_and_registered_with_category_and_location()
        {
            using var run = Seated();
            run.Seat(Case, "CategoryId", "3");
            // The location is set before the photo is pushed and is reported as strings "23.1" and
            // "113.2".
            run.Do("set location 23.1,113.2");
            run.Seat(Case, "TakePhoto", "\"insp7\"");
            run.Expect("agora: playing " + run.File("data/data/smartds.droid/files/shutter.mp3"));
            var upload = Upload(run, 1);
            Assert.Equal(3, upload.GetProperty("categoryId").GetInt32());
            Assert.Equal("23.1", upload.GetProperty("latitude").GetString());
            Assert.Equal("113.2", upload.GetProperty("longitude").GetString());
            var picture = upload.GetProperty("picpath").GetString();
            Assert.Contains(picture, Sent(run, "NewPicture").GetProperty("message").GetString());
            var shots = Directory.GetFiles(run.File("storage/emulated/0/Screenshots"));
            Assert.Equal(".jpg", Path.GetExtension(Assert.Single(shots)));
            // The screenshot saved on the device must match, byte for byte, the file the server
            // stored under the uploaded picpath.
            Assert.Equal(File.ReadAllBytes(shots[0]), File.ReadAllBytes(run.File("server/" + picture)));
        }

        [Fact]
        public void The_capture_button_registers_an_unknown_location_as_360_and_offline_it_refuses()
        {
            using var run = Seated();
            run.Do("tap btn_capture");
            var upload = Upload(run, 1);
            // The capture button registers category 1, and with no location set the latitude is
            // "360".
            Assert.Equal(1, upload.GetProperty("categoryId").GetInt32());
            Assert.Equal("360", upload.GetProperty("latitude").GetString());
            run.Do("set network none");
            run.Expect("toast: 网络连接中断!");
            // Once the network is gone, capture is refused with a toast instead of uploading.
            run.Do("tap btn_capture");
            run.Expect("toast: 没有网络连接,取证无效.");
        }

        [Fact]
        public void An_agreed_suggestion_leads_to_a_signature_that_is_uploaded_as_category_20()
        {
            using var run = Seated();
            run.Seat(Case, "EvidenceSuggestion", "{\"Title\":\"责任认定\",\"Head\":\"尊敬的客户\",\"Content\":\"请确认\",\"Tail\":\"谢谢\"}");
            run.Expect("dialog: ");
            var shown = run.Screen();
            foreach (var text in new[] { "tv_title \"责任认定\"", "tv_head \"尊敬的客户\"", "tv_content \"请确认\"", "tv_tail \"谢谢\"", "[同意] [不同意]" }) Assert.Contains(text, shown);
            run.Do("tap 同意");
            // Agreeing shows layout_photo; confirming the drawn signature hides it again and
            // uploads the image as category 20.
            Assert.Contains("RelativeLayout #layout_photo\n", run.Screen());
            run.Do("sign pad 10,10 60,40 120,20", "tap btn_confirm");
            Assert.Contains("RelativeLayout #layout_photo invisible", run.Screen());
            var upload = Upload(run, 1);
            Assert.Equal(20, upload.GetProperty("categoryId").GetInt32());
            Assert.Contains(upload.GetProperty("picpath").GetString(), Sent(run, "NewSign").GetProperty("message").GetString());
        }

        [Fact]
        public void A_bad_suggestion_shows_the_fallback_text()
        {
            using var run = Seated();
            // A JSON string where an object is expected makes the dialog show the fallback text,
            // and disagreeing keeps the room open.
            run.Seat(Case, "EvidenceSuggestion", "\"not json\"");
            run.Expect("dialog: ");
            Assert.Contains("tv_content \"获取数据失败,请点“不同意”继续...\"", run.Screen());
            run.Do("tap 不同意");
            Assert.Contains("activity: RoomActivity", run.Screen());
        }

        [Fact]
        public void Call_controls_mute_switch_the_camera_light_the_torch_and_focus()
        {
            using var run = Seated();
            run.Do("tap btn_mute_video", "tap btn_mute_audio", "tap btn_light");
            run.Expect("agora: local video muted True");
            run.Expect("agora: local audio muted True");
            run.Expect("agora: torch on");
            var shown = run.Screen();
            Assert.Contains("btn_mute_video selected img=ic_vc_no_video", shown);
            Assert.Contains("btn_mute_audio selected img=ic_no_audio", shown);
            Assert.Contains("btn_light \"手电筒\" bg=roundcorner_videocallbtn_l2", shown);
            // The second round turns video back on, switches to the front camera and tries the
            // torch there. A touch at 640,360 is expected to focus at 320,180, half of each
            // coordinate.
            run.Do("tap btn_mute_video", "tap btn_switch_camera", "tap btn_light", "touch 640 360");
            run.Expect("agora: local video muted False");
            run.Expect("agora: camera front");
            run.Expect("toast: 当前相机不支持手电筒常亮.");
            run.Expect("agora: focus 320,180");
            Assert.Contains("btn_mute_video img=ic_vc_video", run.Screen());
        }

        [Fact]
        public void Operation_records_carry_the_device_facts_and_queue_while_refused()
        {
            using var run = Call();
            run.Expect("在服务端登记等待");
            // While app-info is refused, records must be kept and sent later. After the pause none
            // is stored; once it is accepted again, the first record is the SetInspectorId
            // operation.
            run.State.AcceptAppInfo = false;
            run.Do("set battery 0.8");
            run.Seat(Case, "InspectorId", "\"insp7\"");
            run.Expect("agora: joined channel C1001");
            Thread.Sleep(500);
            Assert.Equal(0, run.SeatLog(Case).GetProperty("appInfos").GetArrayLength());
            run.State.AcceptAppInfo = true;
            run.Until(() => run.SeatLog(Case).GetProperty("appInfos").GetArrayLength() > 0, "an app-info record", 10000);
            var info = run.SeatLog(Case).GetProperty("appInfos")[0].GetProperty("detailInfo");
            Assert.Equal("SetInspectorId", info.GetProperty("operation").GetString());
            Assert.True(info.GetProperty("delay").GetInt32() >= 1);
            // A battery level of 0.8 is reported as the integer 80.
            Assert.Equal(80, info.GetProperty("battery").GetInt32());
            Assert.Equal(4, info.GetProperty("networkAccess").GetInt32());
            Assert.Equal("1.0.7", info.GetProperty("appVersion").GetString());
            Assert.Equal("28", info.GetProperty("osVersion").GetString());
        }
    }
}
