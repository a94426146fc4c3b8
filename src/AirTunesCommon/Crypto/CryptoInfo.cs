namespace AirTunesCommon.Crypto
{
    /// <summary>
    /// The session's AES key and IV, decoded and as the sender announced them.
    /// </summary>
    internal class CryptoInfo
    {
        public byte[] AES;
        public byte[] IV;
        public string RSAAES_Str;
        public string IV_Str;
    }
}
