/*
 * Wraps a failure code in an exception whose message is that same code.
 */
namespace VelraNor.PrinterAgent.Core;

/// <summary>A safe preparation failure.</summary>
public sealed class PreparationException : Exception
{
    public PreparationException(string code) : base(code) => Code = code;
    public string Code { get; }
}
