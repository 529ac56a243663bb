namespace Melvator.DrasaVio.Common
{
    /// <summary>
    /// An account chosen in the directory object picker, named from its WinNT path
    /// (WinNT://DOMAIN/name) as DOMAIN\name.
    /// </summary>
    public class IdentityResolver
    {
        private const string WinNTPrefix = "WinNT://";

        public IdentityResolver(string path)
        {
            Name = path.Substring(WinNTPrefix.Length).Replace('/', '\\');
        }

        public string Name { get; private set; }
    }
}
