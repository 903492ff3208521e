/*
 * Wait is listed first, so it is zero and the default ForcedStep.
 */
namespace VelraNor.Desktop.Core;

public enum ForcedStep
{
	Wait,
	Install,
	Tell,
	GiveUp,
}
