using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Refit;
using SmartDS.Helpers;

namespace SmartDS
{
    /// <summary>
    /// The app's server clients. The addresses are settings (environment variables SMARTDS_API_URL
    /// and SMARTDS_FILE_URL) that default to the production addresses.
    /// </summary>
    public static class RestAPI
    {
        public static string ApiUrl => Environment.GetEnvironmentVariable("SMARTDS_API_URL") ?? "https://app.example";

        public static string FileUrl => Environment.GetEnvironmentVariable("SMARTDS_FILE_URL") ?? "https://file.example";

        public static IELossAssessmentApi Core => RestService.For<IELossAssessmentApi>(Client(ApiUrl));

        public static IGetPic getPic => RestService.For<IGetPic>(Client(FileUrl));

        static HttpClient Client(string url) => new HttpClient(new BearerHandler()) { BaseAddress = new Uri(url) };

        /// <summary>
        /// Saves the shutter sound to path.
        /// </summary>
        public static async Task GetPhotoMp3(string path) => await Save(await RestService.For<IGetMp3>(Client(FileUrl)).GetFile(), path);

        /// <summary>
        /// Saves the guide picture at picPath on the file server to path.
        /// </summary>
        public static async Task GetGuidepic(string path, string picPath) => await Save(await getPic.GetGuidepic(picPath), path);

        static async Task Save(HttpResponseMessage response, string path)
        {
            if (response.IsSuccessStatusCode)
            {
                await File.WriteAllBytesAsync(path, await response.Content.ReadAsByteArrayAsync());
            }
        }

        /// <summary>
        /// The video size the server sets for calls.
        /// </summary>
        public static async Task<(int, int)> GetVideoSize()
        {
            var info = await Core.GetServerInfo();
            return (info.VideoWidth, info.VideoHeight);
        }

        /// <summary>
        /// Uploads the file and answers its path on the file server.
        /// </summary>
        public static async Task<string> UploadPhoto(FileInfoPart file) => (await getPic.UploadPhoto(file)).Path;

        /// <summary>
        /// The interfaces mark the calls that carry the bearer header; its value is the stored token.
        /// </summary>
        class BearerHandler : DelegatingHandler
        {
            public BearerHandler() : base(new HttpClientHandler()) { }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (request.Headers.Remove("Authorization"))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", Settings.Current.JWToken);
                }
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
