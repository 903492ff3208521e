/*
 * Matches the trimmed text "cashier" and sets a 16-byte limit.
 */
namespace VelraNor.PrinterAgent.Core;

public static class MachineKind
{
    public const int MaxBytes=16;
    public static bool IsCashier(string text) => text.Trim()=="cashier";
}
