/*
 * Carries data only: every type is a class of public get/set properties with a default constructor
 * and no logic, so a serializer can fill or read any of them by property name. Nothing is checked
 * or converted here. Strings stay null and numbers zero until set, and each value keeps the type
 * declared for it, so Longitude and Latitude travel as strings while PingResult.Time and
 * EviResult.UpdatedOn are DateTime. AppInfoCmd is the one type that nests another of these
 * classes: it carries an AppInfo beside the case id.
 */
using System;

namespace SmartDS.ApiModels
{
    public class LoginResult
    {
        public string Token { get; set; }

        /// <summary>
        /// Seconds until the token expires.
        /// </summary>
        public int ExpiresIn { get; set; }
    }

    public class MobilePhoneLoginCmd
    {
        public string MobilePhone { get; set; }
    }

    public class RegistNoLoginCmd
    {
        public string RegistNo { get; set; }
    }

    public class AccountLoginCmd
    {
        public string Account { get; set; }

        public string Password { get; set; }
    }

    public class SessionInResult
    {
        public string CaseId { get; set; }

        public string RegistNo { get; set; }

        /// <summary>
        /// How many wait ahead; negative once a seat has taken the case.
        /// </summary>
        public int WaitingCount { get; set; }
    }

    public class Staff
    {
        public string StaffId { get; set; }
    }

    public class Region
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class CaseItem
    {
        public string CaseCode { get; set; }

        public string RegistNo { get; set; }

        public string CarNumber { get; set; }
    }

    public class UplaodCmd
    {
        public int CategoryId { get; set; }

        public string Longitude { get; set; }

        public string Latitude { get; set; }

        /// <summary>
        /// Spelled Picpath, unlike GuidepicResult.PicPath, so under case-sensitive name matching
        /// each property binds only its own spelling.
        /// </summary>
        public string Picpath { get; set; }
    }

    public class UploadFileResult
    {
        public string FileName { get; set; }
    }

    public class UploadResult
    {
        /// <summary>
        /// The uploaded file's path relative to the file server.
        /// </summary>
        public string Path { get; set; }
    }

    public class GuidepicResult
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string PicPath { get; set; }
    }

    public class PingResult
    {
        public DateTime Time { get; set; }
    }

    public class EviResult
    {
        public EviType Type { get; set; }

        public DateTime UpdatedOn { get; set; }

        public string AttachmentPath { get; set; }

        public string RegistNo { get; set; }
    }

    public class ServerInfoResult
    {
        public string AndroidVer { get; set; }

        public string Android2bVer { get; set; }

        public string AndroidUrl { get; set; }

        public int VideoWidth { get; set; }

        public int VideoHeight { get; set; }
    }

    public class AppInfoCmd
    {
        public string CaseId { get; set; }

        /// <summary>
        /// Null until set, and a serializer then writes it as null rather than an empty object.
        /// </summary>
        public AppInfo DetailInfo { get; set; }
    }

    public class AppInfo
    {
        public string Operation { get; set; }

        public string AppVersion { get; set; }

        public string OsVersion { get; set; }

        public string DeviceBrand { get; set; }

        public string DeviceModel { get; set; }

        public int Battery { get; set; }

        public int NetworkAccess { get; set; }

        public int AgoraQuality { get; set; }

        public string CreatedOn { get; set; }

        public string SendOn { get; set; }

        public int Delay { get; set; }

        public int Waitting { get; set; }
    }

    public class ApiError
    {
        /// <summary>
        /// Lowercase, so a serializer that matches names exactly binds a JSON key spelled message,
        /// while a case-insensitive one binds it either way.
        /// </summary>
        public string message { get; set; }
    }
}
