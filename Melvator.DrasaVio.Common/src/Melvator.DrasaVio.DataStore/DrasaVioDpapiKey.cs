namespace Melvator.DrasaVio.DataStore
{
    /// <summary>
    /// A user's DPAPI challenge and response for one key (by serial number or public ID hash);
    /// the byte values are hex.
    /// </summary>
    public class DrasaVioDpapiKey
    {
        public string SerialNumber { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Challenge { get; set; }
        public string Response { get; set; }
        public string EncryptedKey { get; set; }
    }
}
