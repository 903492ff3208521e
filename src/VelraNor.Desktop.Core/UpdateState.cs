/*
 * Eight states numbered zero to seven; Current is zero, the default.
 */
namespace VelraNor.Desktop.Core;

public enum UpdateState
{
	Current,
	Checking,
	Downloading,
	Verifying,
	Ready,
	Installing,
	Failed,
	Blocked,
}
