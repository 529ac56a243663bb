using Melvator.DrasaVio.Protocol;

namespace Melvator.DrasaVio.Service.Connectors
{
	/// <summary>
	/// Answers one request that a connector received.
	/// </summary>
	public delegate DrasaVioMessage DrasaVioMessageHandler(DrasaVioMessage request);

	/// <summary>
	/// An endpoint that receives requests and hands each to its MessageReceived handler.
	/// </summary>
	public interface IConnector
	{
		event DrasaVioMessageHandler MessageReceived;
		void Start();
		void Stop();
	}
}
