using System;
using System.Collections.Generic;

namespace Melvator.DrasaVio.DataStore
{
    /// <summary>
    /// A DrasaVio data store: token keys by public ID, settings, password hashes, DPAPI keys,
    /// cached mappings, computers and user PINs. Lookups return null for an unknown name.
    /// The overloads taking a handle serve the management program: the store sets the handle
    /// when it is null, and disposing it cancels the calls that use it.
    /// </summary>
    public interface IDataStore : IDisposable
    {
        void Connect();

        void CreateDrasaVioKey(string publicId, DrasaVioKey dataToStore, DrasaVioKey.Fields fieldsToStore);
        void CreateDrasaVioKey(string publicId, DrasaVioKey keyToStore, DrasaVioKey.Fields fieldsToStore, ref IDisposable handle);
        DrasaVioKey RetrieveDrasaVioKey(string publicId, DrasaVioKey.Fields requestedFields);
        DrasaVioKey RetrieveDrasaVioKey(string publicId, DrasaVioKey.Fields requestedFields, ref IDisposable handle);
        IList<DrasaVioKey> RetrieveDrasaVioKeys(string username, string domain, DrasaVioKey.Fields requestedFields);
        IList<DrasaVioKey> RetrieveDrasaVioKeys(string search, DrasaVioKey.Fields searchProperty, DrasaVioKey.Fields sortProperty, bool sortAscending, DrasaVioKey.Fields requestedFields, bool includeRecovery, bool includeNull, ref IDisposable handle);
        uint CountDrasaVioKeys(string search, DrasaVioKey.Fields searchProperty, DrasaVioKey.Fields requestedFields, bool includeRecovery, bool includeNull, ref IDisposable handle);
        void StoreDrasaVioKey(string publicId, DrasaVioKey dataToStore, DrasaVioKey.Fields fieldsToStore);
        void RemoveDrasaVioKey(string publicId);
        IList<string> ListDrasaVioKeys();
        int CountDrasaVioUsers();

        void CreateSetting(DrasaVioSetting setting);
        DrasaVioSetting RetrieveSetting(string name);
        void StoreSetting(DrasaVioSetting setting);
        IList<string> ListSettings();
        string GetSettingsRevisionHash();
        long GetSettingsLocalCommitNumber();

        void CreateSecureSetting(DrasaVioSetting setting);
        DrasaVioSetting RetrieveSecureSetting(string name);
        void StoreSecureSetting(DrasaVioSetting setting);
        IList<string> ListSecureSettings();
        long GetSecureSettingsLocalCommitNumber();

        void CreateHash(DrasaVioHash hash);
        DrasaVioHash RetrieveHash(string username, string domain);
        void StoreHash(DrasaVioHash hash);
        void RemoveHash(string username, string domain);
        IDictionary<string, IList<string>> ListHashes();

        void SetDpapiKeysForUser2(string domain, string username, string commonChallenge, IList<KeyValuePair<string, string>> serialNumbersAndResponses, IList<KeyValuePair<string, string>> publicIDHashesAndResponses);
        DrasaVioDpapiKey RetrieveDpapiKey(string serialNumberOrHash);
        IList<string> ListDpapiKeys();
        IList<string> ListDpapiKeys(string domain, string username);

        void CacheKeyMapping(string publicIdHash, string domain, string username);
        DrasaVioKey RetrieveCachedKeyMapping(string publicIdHash);
        void CacheUPNMapping(string upn, string domain, string username);
        bool RetrieveCachedUPNMapping(string upn, out string domain, out string username);

        void CreateComputer(DrasaVioComputer computer);
        DrasaVioComputer RetrieveComputer(string computername);
        IList<DrasaVioComputer> RetrieveComputers(byte[] ipaddress);
        void StoreComputer(DrasaVioComputer computer);
        void RemoveComputer(string computername);
        IList<string> ListComputers();

        bool AddUserToBootstrap(string username, string domain);

        void CreateUserPin(DrasaVioUserPin userPin);
        DrasaVioUserPin RetrieveUserPin(string domain, string username);
        void StoreUserPin(DrasaVioUserPin userPin);
        void RemoveUserPin(string domain, string username);
        IList<string> ListUserPins();
    }
}
