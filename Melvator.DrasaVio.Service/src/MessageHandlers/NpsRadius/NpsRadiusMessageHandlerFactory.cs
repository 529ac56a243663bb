using Melvator.DrasaVio.Util;

using Melvator.Configuration;

namespace Melvator.DrasaVio.Service.MessageHandlers.NpsRadius
{
    /// <summary>
    /// Message handler factory that augments the "normal" DrasaVio handling of
    /// incoming client requests to prepare these for use with a Microsoft NPS
    /// server functioning as a RADIUS server.
    /// </summary>
    public class NpsRadiusMessageHandlerFactory : CsalNetClientMessageHandlerFactoryBase<NpsRadiusMessageHandler>, IConfigurable
    {
        public const bool DEFAULT_CONFIG_ENABLED = true;
        public const bool DEFAULT_EMPTY_DOMAIN_PERMITTED = false;
        public const PapMode DEFAULT_PAP_MODE = PapMode.TwoFactor;
        public const string DEFAULT_CHALLENGE_MESSAGE = "One-time passcode";

        /// <summary>
        /// One key is generated per process and shared by all factory instances. Anything protected
        /// with it cannot be read after a restart or by another process.
        /// </summary>
        public static byte[] ChallengeSecret = Sodium.SecretBox.GenerateKey();

        bool emptyDomainPermitted = DEFAULT_EMPTY_DOMAIN_PERMITTED;
        bool enabled = DEFAULT_CONFIG_ENABLED;
        PapMode papMode = DEFAULT_PAP_MODE;
        string challengeMessage = DEFAULT_CHALLENGE_MESSAGE;


        /// <summary>
        /// Default ctor.
        /// </summary>
        public NpsRadiusMessageHandlerFactory() { }


        /// <summary>
        /// Applies the specified configuration to this message handler factory.
        /// </summary>
        /// <param name="config">Configuration instance containing (possibly
        /// optional) "Enabled", "EmptyDomainPermitted", "PapMode" and
        /// "ChallengeMessage" configuration values.</param>
        public virtual void Configure(IConfiguration config)
        {
            // Settings not present in the configuration fall back to the DEFAULT_ constants.
            enabled = ConfigUtil.GetBool(config, "Enabled", DEFAULT_CONFIG_ENABLED);
            emptyDomainPermitted = ConfigUtil.GetBool(config, "EmptyDomainPermitted", DEFAULT_EMPTY_DOMAIN_PERMITTED);
            papMode = ConfigUtil.GetEnum(config, "PapMode", DEFAULT_PAP_MODE);
            challengeMessage = ConfigUtil.GetValue(config, "ChallengeMessage", DEFAULT_CHALLENGE_MESSAGE);
        }

        /// <summary>
        /// Initializes a new message handler, applying the configured (if any)
        /// modifications.
        /// </summary>
        /// <param name="messageHandler"></param>
        protected override void InitializeNewMessageHandler(NpsRadiusMessageHandler messageHandler)
        {
            // Values are copied into each handler when it is created. Handlers created before
            // Configure runs keep the values they were given at that time.
            messageHandler.IsEnabled = enabled;
            messageHandler.IsEmptyDomainPermitted = emptyDomainPermitted;
            messageHandler.PapMode = papMode;
            messageHandler.ChallengeMessage = challengeMessage;
        }
    }
}
