/*
 * Keeps each setting in Xamarin.Essentials Preferences under its own property name, reading and
 * writing storage on every access with no cached copy. A value set once therefore survives an app
 * restart, and all code shares it through the single Current instance. An unset key yields its
 * fallback: an empty string, DateTime.MinValue, zero, or EncryptionType value 0.
 */
using System;
using Xamarin.Essentials;

namespace SmartDS.Helpers
{
    /// <summary>
    /// The app's settings, kept in the device's preferences so they outlive a start.
    /// </summary>
    public class Settings
    {
        public static Settings Current { get; } = new Settings();

        public string Account { get => Preferences.Get(nameof(Account), string.Empty); set => Preferences.Set(nameof(Account), value); }

        /// <summary>
        /// Stored as "Bearer &lt;token&gt;", the value of the Authorization header.
        /// </summary>
        public string JWToken { get => Preferences.Get(nameof(JWToken), string.Empty); set => Preferences.Set(nameof(JWToken), value); }

        public DateTime ExpiresIn { get => Preferences.Get(nameof(ExpiresIn), DateTime.MinValue); set => Preferences.Set(nameof(ExpiresIn), value); }

        public long DownloadId { get => Preferences.Get(nameof(DownloadId), 0L); set => Preferences.Set(nameof(DownloadId), value); }

        public string InspectorId { get => Preferences.Get(nameof(InspectorId), string.Empty); set => Preferences.Set(nameof(InspectorId), value); }

        public string CaseId { get => Preferences.Get(nameof(CaseId), string.Empty); set => Preferences.Set(nameof(CaseId), value); }

        public string RegistNo { get => Preferences.Get(nameof(RegistNo), string.Empty); set => Preferences.Set(nameof(RegistNo), value); }

        public string EncryptionPhrase { get => Preferences.Get(nameof(EncryptionPhrase), string.Empty); set => Preferences.Set(nameof(EncryptionPhrase), value); }

        /// <summary>
        /// Stored as a long and cast back because Preferences takes no enum, and a stored number
        /// that names no member comes back as an undefined enum value without error.
        /// </summary>
        public EncryptionType EncryptionType { get => (EncryptionType)Preferences.Get(nameof(EncryptionType), 0L); set => Preferences.Set(nameof(EncryptionType), (long)value); }
    }
}
