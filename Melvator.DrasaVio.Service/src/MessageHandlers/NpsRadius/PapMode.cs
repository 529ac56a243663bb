/*
 * Four PAP handling modes; their declared order gives the numeric values 0 to 3.
 */
using Melvator.DrasaVio.Settings;
using Melvator.DrasaVio.Logging;

namespace Melvator.DrasaVio.Service.MessageHandlers.NpsRadius
{
	public enum PapMode
	{
		OneFactor,      //PapMode == 0
		TwoFactor,      //PapMode == 1
		OtpAndPin,      //PapMode == 2
		TwoFactorChallenge      //PapMode == 3
	}
}
