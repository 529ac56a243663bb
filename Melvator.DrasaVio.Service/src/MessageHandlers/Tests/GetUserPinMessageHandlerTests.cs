/*
 * Declares a test class for the user PIN message handler with no members or test methods.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Melvator.DrasaVio.CacheKeyMaps;
using Melvator.DrasaVio.Client;
using Melvator.DrasaVio.Data;
using Melvator.DrasaVio.Util;

namespace Melvator.DrasaVio.Service.MessageHandlers.Tests
{
    class GetUserPinMessageHandlerTests
    {
    }
}
