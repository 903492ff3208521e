/*
 * Refuse is listed first, so an unset NoServerStep reads as Refuse.
 */
namespace VelraNor.Desktop.Core;

public enum NoServerStep
{
	Refuse,
	JoinShop,
	AskForServer,
}
