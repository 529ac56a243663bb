namespace Melvator.DrasaVio.DataStore
{
    /// <summary>
    /// A user's PIN hash and the PIN's length.
    /// </summary>
    public class DrasaVioUserPin
    {
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Hash { get; set; }
        public int? Length { get; set; }
    }
}
