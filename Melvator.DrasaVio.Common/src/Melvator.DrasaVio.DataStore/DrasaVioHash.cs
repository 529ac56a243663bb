namespace Melvator.DrasaVio.DataStore
{
    /// <summary>
    /// A user's password hash (hex).
    /// </summary>
    public class DrasaVioHash
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public string PasswordHash { get; set; }
    }
}
