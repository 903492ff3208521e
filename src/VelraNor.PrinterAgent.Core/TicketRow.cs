/*
 * Describes one printed ticket line: text, a start/end pair, an item with name, quantity and
 * amount, a repeated rule mark, or a QR code with a caption. The factory methods fill the shared
 * fields for each kind, and Plain renders any row as plain text.
 */
using System.Linq;

namespace VelraNor.PrinterAgent.Core;

public sealed record TicketRow(
    RowKind Kind,
    string Text,
    string? Middle = null,
    string? End = null,
    TextSize Size = TextSize.Normal,
    bool Bold = false,
    bool Center = false,
    QrCode? QrCode = null)
{
    public static TicketRow Line(string text, TextSize size = TextSize.Normal, bool bold = false, bool center = false) => new(RowKind.Text, text, Size: size, Bold: bold, Center: center);
    public static TicketRow Pair(string start, string end, TextSize size = TextSize.Normal, bool bold = false) => new(RowKind.Pair, start, End: end, Size: size, Bold: bold);
    public static TicketRow Item(string name, string quantity, string amount, TextSize size = TextSize.Normal, bool bold = false) => new(RowKind.Item, name, quantity, amount, Size: size, Bold: bold);
    public static TicketRow Rule(char mark = '-') => new(RowKind.Rule, mark.ToString(), Size: TextSize.Small, Bold: true);
    public static TicketRow Code(QrCode code, string link, string line) => new(RowKind.Code, line, End: link, Size: TextSize.Small, Center: true, QrCode: code);

    public string Plain => Kind switch
    {
        RowKind.Rule => new string(Text[0], 32),
        RowKind.Code => $"[QR {End}] {Text}",
        _ => string.Join(" ", new[] { Text, Middle, End }.Where(part => !string.IsNullOrEmpty(part))),
    };
}
