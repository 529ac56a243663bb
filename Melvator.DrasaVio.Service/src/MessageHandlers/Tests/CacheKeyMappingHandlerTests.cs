/*
 * Declares a message-handler test class that has no members.
 */
using Melvator.DrasaVio.Data;
using Melvator.DrasaVio.Data.Jet;
using Melvator.DrasaVio.Service.CacheKeyMappings;
using Melvator.DrasaVio.Util;

namespace Melvator.DrasaVio.Service.MessageHandlers.Tests
{
    class CacheKeyMappingHandlerTests
    {
    }
}
