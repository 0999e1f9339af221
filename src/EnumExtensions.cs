namespace SmartDS
{
    /// <summary>
    /// The media encryption of a video call.
    /// </summary>
    public enum EncryptionType
    {
        AES128XTS = 0,
        AES256XTS = 1,
        AES128ECB = 2
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The mode string that Agora's SetEncryptionMode takes.
        /// </summary>
        public static string GetModeString(this EncryptionType type)
        {
            switch (type)
            {
                case EncryptionType.AES256XTS:
                    return "aes-256-xts";
                case EncryptionType.AES128ECB:
                    return "aes-128-ecb";
                default:
                    return "aes-128-xts";
            }
        }
    }
}
