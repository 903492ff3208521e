/*
 * English is listed first, so it is zero and the default ShellLanguage.
 */
namespace VelraNor.Desktop.Core;

public enum ShellLanguage
{
	English,
	French,
	Arabic,
}
