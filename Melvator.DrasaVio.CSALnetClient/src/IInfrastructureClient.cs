/*
 * Declares the disposable contract Client implements: send one infrastructure request and return
 * its response.
 */
using System;
using System.Security.Cryptography;
using Melvator.DrasaVio.Protocol;

namespace Melvator.DrasaVio.CSALnetClient {
    public interface IInfrastructureClient : IDisposable {
        DrasaVioInfrastructureResponse ProcessRequest(DrasaVioInfrastructureRequest request);
    }
}
