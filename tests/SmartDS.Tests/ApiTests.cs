/*
 * Runs the REST client RestAPI.Core against the test server started by a disposable Run. The first
 * test logs in with a staff account, puts the returned token into Settings.Current.JWToken, and
 * then checks the current user, the regions and three case searches against known seeded values.
 * The second test checks that failures come back as a Refit ApiException carrying the HTTP status
 * and the response body.
 */
using System.Net;
using System.Threading.Tasks;
using Refit;
using SmartDS.ApiModels;
using SmartDS.Helpers;
using Xunit;

namespace SmartDS.Tests
{
    /// <summary>Job 17: the API calls no screen makes, through the typed client.</summary>
    public class ApiTests
    {
        [Fact]
        public async Task Staff_calls_send_what_the_client_declares_and_read_the_answers()
        {
            using var run = new Run();
            var login = await RestAPI.Core.LoginByAccount(new AccountLoginCmd { Account = "seat01", Password = "seat-pass" });
            // The "Bearer " prefix is stored with the token, and every later call in this test
            // relies on this line having run first.
            Settings.Current.JWToken = "Bearer " + login.Token;
            Assert.Equal("S01", (await RestAPI.Core.GetCurrent()).StaffId);
            Assert.Contains(await RestAPI.Core.GetRegions(), r => r.Name == "广州");
            // SearchCase takes a prefix and a suffix of the case code, and Assert.Single fails
            // unless exactly one case matches both.
            Assert.Equal("R440100202602", Assert.Single(await RestAPI.Core.SearchCase("AS2026", "0002")).RegistNo);
            Assert.Equal("粤A12345", Assert.Single(await RestAPI.Core.SearchCaseByFullNum("R440100202601")).CarNumber);
            Assert.Equal("AS2026120002", Assert.Single(await RestAPI.Core.SearchCaseByCarNum("粤B67890")).CaseCode);
        }

        [Fact]
        public async Task A_wrong_password_gets_the_servers_message_and_an_unknown_token_is_refused()
        {
            using var run = new Run();
            // A refused login raises ApiException instead of returning an object, so the status
            // code and the server's message are read from the exception.
            var refused = await Assert.ThrowsAsync<ApiException>(() => RestAPI.Core.LoginByAccount(new AccountLoginCmd { Account = "seat01", Password = "wrong" }));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("账号或密码错误", refused.Content);
            // An unknown token must give 401, which keeps it apart from the 400 that the refused
            // login above gives.
            Settings.Current.JWToken = "Bearer unknown";
            Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApiException>(() => RestAPI.Core.GetRegions())).StatusCode);
        }
    }
}
