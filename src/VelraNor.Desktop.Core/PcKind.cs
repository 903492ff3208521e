/*
 * Unknown is listed first, so an unset PcKind reads as Unknown.
 */
namespace VelraNor.Desktop.Core;

public enum PcKind
{
	Unknown,
	Development,
	Server,
	Cashier,
}
