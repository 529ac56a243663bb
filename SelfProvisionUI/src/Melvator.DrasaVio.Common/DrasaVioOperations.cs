using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Melvator.DrasaVio.AccessControl;
using Melvator.DrasaVio.CSALnetClient;
using Melvator.DrasaVio.Protocol;

namespace Melvator.DrasaVio.Common
{
    /// <summary>
    /// What the self-provisioning program asks of DrasaVio, each as a request to the service
    /// through the client library: the partition's settings, the user's tokens, setting up tokens;
    /// the group check tests the user against the partition's bootstrap group. A refused request
    /// throws DrasaVioException, a refused token ProvisionTokenException.
    /// </summary>
    public sealed class DrasaVioOperations
    {
        public static readonly DrasaVioOperations Instance = new DrasaVioOperations();

        /// <summary>
        /// The token kinds the program tells apart.
        /// </summary>
        static readonly List<DrasaVioTokenType> ListedTypes = new List<DrasaVioTokenType>
        {
            DrasaVioTokenType.YubKOTP, DrasaVioTokenType.OATHTOTP, DrasaVioTokenType.OATHOTP,
            DrasaVioTokenType.OATHHOTP, DrasaVioTokenType.OATHTOTP256, DrasaVioTokenType.DuoOTP,
        };

        readonly Client client = new Client();
        readonly ISecurity security = new SddlSecurity();

        DrasaVioOperations()
        {
        }

        DrasaVioInfrastructureResponse Send(string domain, DrasaVioInfrastructureRequest request)
        {
            request.Domain = domain;
            var response = client.ProcessRequest(request);
            if (response.ErrorMessage != null)
                throw new DrasaVioException(response.ErrorMessage.Message);
            return response;
        }

        /// <summary>
        /// The partition's value of the setting, or defaultValue when it has none.
        /// </summary>
        public string GetPartitionSetting(string domain, string name, string defaultValue)
        {
            var response = Send(domain, new DrasaVioInfrastructureRequest
            {
                SettingsRequestMessage = new DrasaVioSettingsRequest { AllSettings = true }
            });
            var setting = response.SettingsResponseMessage.SettingPairs.FirstOrDefault(pair => pair.SettingName == name);
            return setting != null ? setting.SettingValue : defaultValue;
        }

        /// <summary>
        /// No outside the bootstrap group (or with none set); inside it Yes, or BootstrapMember
        /// when distinguishBootstrap; Unchecked when the user's groups can't be read.
        /// </summary>
        public DrasaVioIsDrasaVioUserStatus IsDrasaVioUser(string domain, string user, bool distinguishBootstrap)
        {
            string group = GetPartitionSetting(domain, "BootstrapGroup", null);
            switch (security.CheckAccessGranted(group == null ? null : "D:(A;;FR;;;" + group + ")", user, domain))
            {
                case AccessCheckStatus.GRANTED:
                    return distinguishBootstrap ? DrasaVioIsDrasaVioUserStatus.BootstrapMember : DrasaVioIsDrasaVioUserStatus.Yes;
                case AccessCheckStatus.DENIED:
                    return DrasaVioIsDrasaVioUserStatus.No;
                default:
                    return DrasaVioIsDrasaVioUserStatus.Unchecked;
            }
        }

        public List<DrasaVioToken> ListTokens(string domain, string user)
        {
            var response = Send(domain, new DrasaVioInfrastructureRequest
            {
                ListTokensRequestMessage = new DrasaVioListTokensRequest { Domain = domain, Username = user, RestrictToTokenTypes = ListedTypes }
            });
            return response.ListTokensResponseMessage.Tokens ?? new List<DrasaVioToken>();
        }

        /// <summary>
        /// Sets up a YubiKey just programmed with this public ID, AES key and challenge-response
        /// secret. The caller's logon (impersonated) stands for the password.
        /// </summary>
        public void ProvisionYubiKey(string domain, string user, string password, uint serial, byte[] publicId,
            byte[] aesKey, byte[] challengeResponseSecret, bool bootstrap)
        {
            Provision(domain, new DrasaVioProvisionTokenRequest
            {
                TokenType = DrasaVioTokenType.YubKOTP, ProvisionType = DrasaVioProvisionTokenType.NextAvailable,
                Username = user, PublicId = publicId, AesKey = aesKey, ChallengeResponseSecret = challengeResponseSecret,
                SerialNumber = serial
            }, bootstrap);
        }

        /// <summary>
        /// Gives the user the already set up YubiKey that made this OTP.
        /// </summary>
        public void ProvisionYubiKey(string domain, string user, string password, string otp, bool bootstrap)
        {
            Provision(domain, new DrasaVioProvisionTokenRequest
            {
                TokenType = DrasaVioTokenType.YubKOTP, ProvisionType = DrasaVioProvisionTokenType.AssociateExisting,
                Username = user, Otp = otp
            }, bootstrap);
        }

        /// <summary>
        /// Sets up a TOTP token with this secret and period: one for online logons, else an
        /// offline one. Its public ID is new and random.
        /// </summary>
        public void ProvisionOATH(string domain, string user, string password, string description, byte[] secret,
            ushort periodSeconds, bool online, bool bootstrap, DrasaVioTokenAlgorithm algorithm)
        {
            var publicId = new byte[16];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(publicId);
            }
            Provision(domain, new DrasaVioProvisionTokenRequest
            {
                TokenType = online ? DrasaVioTokenType.OATHTOTP : DrasaVioTokenType.OATHHOTP,
                ProvisionType = DrasaVioProvisionTokenType.NextAvailable, Username = user, PublicId = publicId,
                DescriptiveID = description, OathSecret = secret, OathInterval = periodSeconds, TokenAlgorithm = algorithm
            }, bootstrap);
        }

        /// <summary>
        /// With bootstrap the service also adds the user to the bootstrap group; BootstrapMultiple
        /// (the token set up, the group not changed) counts as done. A refusal names its status by
        /// each of its names.
        /// </summary>
        void Provision(string domain, DrasaVioProvisionTokenRequest request, bool bootstrap)
        {
            request.Domain = domain;
            request.BootstrapOperation = bootstrap ? DrasaVioBootstrapOperation.Add : DrasaVioBootstrapOperation.None;
            var status = Send(domain, new DrasaVioInfrastructureRequest { ProvisionTokenRequestMessage = request })
                .ProvisionTokenResponseMessage.Status;
            if (status != DrasaVioProvisionStatus.Ok && status != DrasaVioProvisionStatus.BootstrapMultiple)
                throw new ProvisionTokenException("Provisioning failed: " + string.Join("/",
                    Enum.GetNames(typeof(DrasaVioProvisionStatus)).Where(name => Enum.Parse(typeof(DrasaVioProvisionStatus), name).Equals(status))));
        }
    }
}
