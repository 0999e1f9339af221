/*
 * Declares Refit contracts from which Refit builds HTTP clients: logins, session entry, case
 * searches, uploads, evidence lists and server info on the main API, plus interfaces that fetch
 * pictures, upload a photo and fetch an mp3. Bearer authorization is declared once per interface
 * and removed from single methods by a header attribute with no value. Each interface becomes its
 * own client, so each can be given its own base address and settings.
 */
using Refit;
using SmartDS.ApiModels;
using System.Threading.Tasks;

namespace SmartDS
{
    /// <summary>
    /// The value Bearer only names the scheme; the token itself has to come from the client
    /// settings, such as an authorization header value getter, when the client is built.
    /// </summary>
    [Headers("Authorization:Bearer")] // 类型 Authorization,只修改一次将自动附到所有接口
    public interface IELossAssessmentApi
    {
        /// <summary>
        /// 使用手机+密码登陆
        /// </summary>
        [Post("/api/customer-login/phone")]
        [Headers("Authorization")] // 本接口无需Auth头
        Task<LoginResult> LoginByPhone([Body] MobilePhoneLoginCmd mobilephone);

        /// <summary>
        /// 使用登记号+密码登录
        /// </summary>
        [Post("/api/customer-login/registno")]
        [Headers("Authorization")] // 本接口无需Auth头
        Task<LoginResult> LoginByRegistno([Body] RegistNoLoginCmd registno);

        /// <summary>
        /// 进入当前查勘
        /// </summary>
        [Get("/api/session-in")]
        Task<SessionInResult> SessionIn();

        /// <summary>
        /// 进入案件
        /// </summary>
        [Get("/api/session-in/{caseId}")]
        Task<SessionInResult> SessionIn(string caseId);

        /// <summary>
        /// 使用账号和密码登陆
        /// </summary>
        [Post("/api/login")]
        [Headers("Authorization")] // 本接口无需Auth头
        Task<LoginResult> LoginByAccount([Body]AccountLoginCmd account, [Header("X-Scene")]string xs = "46");

        /// <summary>
        /// 获取登录员工的员工id
        /// </summary>
        [Get("/api/users/current")]
        Task<Staff> GetCurrent();

        [Get("/api/regions")]
        Task<System.Collections.Generic.IEnumerable<Region>> GetRegions();

        /// <summary>
        /// caseId fills the route segment and cmd is serialized into the request body.
        /// </summary>
        [Post("/api/file/upload/{caseId}")]
        Task<UploadFileResult> UploadFileName(string caseId, [Body]UplaodCmd cmd);


        [Get("/api/guidepics/0")]
        Task<System.Collections.Generic.IEnumerable<GuidepicResult>> GetGuidepics();

        /// <summary>
        /// 根据案件编码，模糊查询 2个
        /// </summary>
        [Get("/api/case/{prefix}/{suffix}")]
        Task<System.Collections.Generic.IEnumerable<CaseItem>> SearchCase(string prefix, string suffix);

        /// <summary>
        /// 根据登记号，模糊查询 1个
        /// </summary>
        /// <param name="registno">登记号</param>
        [Get("/api/cases/registno/{registno}")]
        Task<System.Collections.Generic.IEnumerable<CaseItem>> SearchCaseByFullNum(string registno);

        /// <summary>
        /// 根据车牌号，模糊查询 1个
        /// </summary>
        /// <param name="carnumber">车牌号</param>
        [Get("/api/cases/carnumber/{carnumber}")]
        Task<System.Collections.Generic.IEnumerable<CaseItem>> SearchCaseByCarNum(string carnumber);

        [Get("/api/ping")]
        [Headers("Authorization")] // 本接口无需Auth头
        Task<PingResult> Ping();


        /// <summary>
        /// 电子举证列表
        /// </summary>
        [Get("/api/elec-evi")]
        Task<System.Collections.Generic.IEnumerable<EviResult>> GetEvis();

        /// <summary>
        /// 取服务器表结构信息
        /// </summary>
        [Get("/api/server-info")]
        [Headers("Authorization")] // 本接口无需Auth头
        Task<ServerInfoResult> GetServerInfo();
        /// <summary>
        /// With a plain Task, a non-success status surfaces as an exception from the awaited call.
        /// </summary>
        [Post("/api/app-info")]
        Task UploadAppInfo([Body]AppInfoCmd cmd);
    }

    [Headers("Authorization:Bearer")]
    public interface IGetPic
    {
        /// <summary>
        /// Because the raw response is returned, Refit does not throw on error statuses, so the
        /// caller must check the status and dispose the message.
        /// </summary>
        [Headers("Authorization")] // 本接口无需Auth头
        [Get("/{attachmentPath}")]
        Task<System.Net.Http.HttpResponseMessage> GetEvipic(string attachmentPath);

        /// <summary>
        /// Sends the file as a multipart/form-data part and keeps the interface's Bearer header,
        /// unlike GetEvipic.
        /// </summary>
        [Multipart]
        [Post("/api/upload")]
        Task<UploadResult> UploadPhoto(Refit.FileInfoPart file);

        [Get("/{picPath}")]
        Task<System.Net.Http.HttpResponseMessage> GetGuidepic(string picPath);
    }

    /// <summary>
    /// There is no Headers attribute here, so these requests carry no Authorization header.
    /// </summary>
    public interface IGetMp3
    {
        [Get("/shutter.mp3")]
        Task<System.Net.Http.HttpResponseMessage> GetFile();
    }


}
