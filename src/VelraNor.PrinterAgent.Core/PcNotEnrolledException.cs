/*
 * An exception type that adds no members to Exception.
 */
namespace VelraNor.PrinterAgent.Core;

public sealed class PcNotEnrolledException:Exception
{
}
