using Melvator.DrasaVio.Audit;

namespace Melvator.DrasaVio.Service.MessageHandlers.NpsRadius
{
	/// <summary>
	/// Sessions are keyed by domain and username together.
	/// </summary>
	internal interface IEapSessionManager
	{
		void BeginSession(EapSession session);
		bool ContainsSession(string domain, string username);
		EapSession GetSession(string domain, string username);
		void RemoveSession(string domain, string username);
	}
}
