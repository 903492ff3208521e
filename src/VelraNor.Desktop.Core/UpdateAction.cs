/*
 * None is listed first, so an unset UpdateAction reads as None.
 */
namespace VelraNor.Desktop.Core;

public enum UpdateAction
{
	None,
	InstallNow,
	CheckNow,
}
