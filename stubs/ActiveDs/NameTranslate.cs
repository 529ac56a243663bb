// Stand-in for ActiveDs' NameTranslate (the ADSI COM object of activeds.tlb), turning an NT4
// account name (DOMAIN\name) into its distinguished name through the global catalog. The global
// catalog here is the directory whose ADsPath the ACTIVEDS_GC_PATH variable gives (for example
// LDAP://127.0.0.1:38389/DC=example,DC=com, read anonymously): the name is the user object whose
// sAMAccountName is the account name. Without that variable no global catalog can be reached,
// as on a machine outside a domain.
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace ActiveDs
{
    public enum ADS_NAME_INITTYPE_ENUM
    {
        ADS_NAME_INITTYPE_GC = 3,
    }

    public enum ADS_NAME_TYPE_ENUM
    {
        ADS_NAME_TYPE_1779 = 1,
        ADS_NAME_TYPE_NT4 = 3,
    }

    public class NameTranslateClass
    {
        private const int ErrorDomainNotFound = unchecked((int)0x8007054B);
        private const int ErrorNameNotFound = unchecked((int)0x80072116);

        private string globalCatalogPath;
        private string distinguishedName;

        public void Init(int lnSetType, string bstrADsPath)
        {
            globalCatalogPath = Environment.GetEnvironmentVariable("ACTIVEDS_GC_PATH");
            if (lnSetType != (int)ADS_NAME_INITTYPE_ENUM.ADS_NAME_INITTYPE_GC || string.IsNullOrEmpty(globalCatalogPath))
                throw new COMException("The specified domain either does not exist or could not be contacted.", ErrorDomainNotFound);
        }

        public void Set(int lnSetType, string bstrADsPath)
        {
            string account = bstrADsPath.Substring(bstrADsPath.IndexOf('\\') + 1);
            using (DirectoryEntry root = new DirectoryEntry(globalCatalogPath, null, null, AuthenticationTypes.Anonymous))
            using (DirectorySearcher searcher = new DirectorySearcher(root, "(&(objectClass=user)(sAMAccountName=" + account + "))", new[] { "distinguishedName" }))
            {
                SearchResult result = lnSetType == (int)ADS_NAME_TYPE_ENUM.ADS_NAME_TYPE_NT4 && bstrADsPath.Contains("\\") ? searcher.FindOne() : null;
                if (result == null)
                    throw new COMException("Name translation: Could not find the name or insufficient right to see name.", ErrorNameNotFound);
                distinguishedName = result.Path.Substring(result.Path.LastIndexOf('/') + 1);
            }
        }

        public string Get(int lnFormatType)
        {
            return distinguishedName;
        }
    }
}
