namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
   /// <summary>
    /// Object IDs for the DrasaVio directory schema.</summary>
    public static class Oid
    {
        /// <summary>Top-level object ID for DrasaVio ADSI objects.</summary>
        public const string DRASAVIO_ROOT          = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205";
        /// <summary>Object ID for root of classes subtree.</summary>
        public const string DRASAVIO_ROOT_CLASSES  = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.42";
        /// <summary>Object ID for class DrasaVioKey</summary>
        public const string DRASAVIO_CLASS_KEY     = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.42.1";
        /// <summary>Object ID for class DrasaVioSetting</summary>
        public const string DRASAVIO_CLASS_SETTING = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.42.2";
        /// <summary>Object ID for class DrasaVioHash</summary>
        public const string DRASAVIO_CLASS_HASH    = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.42.3";

        /// <summary>Object ID for root of Attributes subtree.</summary>
        public const string DRASAVIO_ROOT_ATTRIBUTES    = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.43";

        /// <summary>Object ID for attribute DrasaVioUserName</summary>
        public const string DRASAVIO_ATT_USERNAME   = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.43.1";
        /// <summary>Object ID for attribute DrasaVioDomain</summary>
        public const string DRASAVIO_ATT_DOMAIN     = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.43.2";
        /// <summary>Object ID for attribute DrasaVioSecretID</summary>
        public const string DRASAVIO_ATT_SECRET_ID  = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.43.3";
        /// <summary>Object ID for attribute DrasaVioOtpCounter</summary>
        public const string DRASAVIO_ATT_OTP_COUNTER  = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.43.4";
        /// <summary>Object ID for attribute DrasaVioOtpTimestamp</summary>
        public const string DRASAVIO_ATT_TIMESTAMP    = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.43.5";
        /// <summary>Object ID for attribute DrasaVioOtpPublicID</summary>
        public const string DRASAVIO_ATT_PUBLIC_ID    = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.43.6";
        /// <summary>Object ID for attribute DrasaVioOtpAesKey</summary>
        public const string DRASAVIO_ATT_AES_KEY    = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.43.7";
        /// <summary>Object ID for attribute DrasaVioSettingValue</summary>
        public const string DRASAVIO_ATT_SETTING_VALUE = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.43.9";
        /// <summary>Object ID for attribute DrasaVioPasswordHash</summary>
        public const string DRASAVIO_ATT_PASSWORD_HASH    = "1.2.840.113556.1.8000.2554.44576.51672.58764.19333.32898.8248290.10329205.43.10";
    }
}
