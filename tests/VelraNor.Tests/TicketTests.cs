/*
 * Renders ticket payloads and compares every output line exactly. Payload and Command build JSON
 * by splicing a kind and extra fields into fixed receipt, order or command text, so each test
 * changes only what it checks. Payload is internal because the agent tests reuse its kitchen
 * ticket as a lease payload. The malformed-payload theory swaps one field of the receipt text and
 * expects a PreparationException coded RENDER_FAILED.
 */
using System.Text.Json;
using VelraNor.PrinterAgent.Core;

namespace VelraNor.Tests;

public sealed class TicketTests
{
    /// <summary>
    /// appliedToUnits holds zero-based unit indexes, which print one-based: [0, 2] becomes [1,3].
    /// The burger line is 3 × 10.00 plus 2 cheese units × 2.00 = 34.00. The TOTAL line shows the
    /// payload's own total, 1037.50.
    /// </summary>
    private const string Order = """
        "order": {"currency": "EUR", "currencyScale": 2, "submittedAt": "2026-12-10T12:30:00Z", "number": 42,
                  "orderType": "DINE_IN", "tableName": "T4", "businessDate": "2026-12-10",
                  "deliveryFee": "0.00", "takeawayFee": "1.50", "total": "1037.50"},
        "items": [
          {"name": "Burger", "quantity": 3, "unitPrice": "10.00", "modifiers": [
            {"modifierType": "add", "modifierName": "Cheese", "modifierPrice": "2.00", "appliedToUnits": [0, 2]},
            {"modifierType": "remove", "modifierName": "Onion", "modifierPrice": "0.00", "appliedToUnits": [1]}]},
          {"name": "Party tray", "quantity": 1, "unitPrice": "1000.00", "modifiers": []}]
        """;

    /// <summary>
    /// With $$$, the JSON's single and double braces stay literal and only {{{...}}} interpolates.
    /// Extra text is inserted before "receipt", so it must end with a comma.
    /// </summary>
    internal static JsonElement Payload(string kind, string extra = "") => JsonDocument.Parse($$$"""
        {"schemaVersion": 1, "openDrawer": false, "kind": "{{{kind}}}", "copy": false, {{{extra}}}
         "receipt": {"schemaVersion": 1, "cashier": {"name": "Sam"},
                     "business": {"name": "Chez Nous", "phone": "0102030405"},
                     "location": {"timezone": "UTC", "address": "1 Main St"}},
         {{{Order}}} }
        """).RootElement;

    /// <summary>
    /// The body goes last in the object, so it must not end with a comma.
    /// </summary>
    private static JsonElement Command(string kind, string body) => JsonDocument.Parse($$$"""
        {"schemaVersion": 1, "openDrawer": false, "kind": "{{{kind}}}", "requestedAt": "2026-12-10T18:00:00Z",
         "business": {"name": "Chez Nous"}, "location": {"name": "Centre", "timezone": "UTC"},
         "requestedBy": {"name": "Ana"}, {{{body}}} }
        """).RootElement;

    [Fact]
    public void A_receipt_prints_its_items_with_their_modifiers_totals_and_the_shop_code()
    {
        // An https shop link becomes the final QR row. Amounts of 1000 or more are grouped with a
        // no-break space.
        var ticket = Ticket.Render(Payload("RECEIPT", "\"shopLink\": \"https://shop.example.com/order\","));

        Assert.Equal(
        [
            "Chez Nous", "0102030405", "1 Main St", new string('=', 32), "RECU", "Service : Sam",
            "Date : 2026-12-10 12:30 Commande #42", "Type : DINE_IN T4", new string('-', 32),
            "ITEM QTY AMOUNT", new string('-', 32),
            "Burger 3 34.00", "   [1,3]: + Cheese", "   [2]: Sans Onion",
            "Party tray 1 1\u00A0000.00", new string('-', 32),
            "A emporter 1.50", "TOTAL 1\u00A0037.50 EUR", new string('-', 32), "Thank you",
            "[QR https://shop.example.com/order] Scan to find us on VelraNor",
        ], ticket.Lines);

        // The QR matrix is square: it has as many rows as its Size.
        var code = ticket.Rows[^1].QrCode!;
        Assert.Equal(code.Size, code.Modules.Count);
        // The finder pattern's dark top edge, just inside the quiet zone.
        Assert.All(Enumerable.Range(4, 7), column => Assert.True(code.Modules[4][column]));
        // Inside the finder's dark outer ring, module (5,5) is light, as the QR finder pattern
        // requires.
        Assert.False(code.Modules[5][5]);
    }

    [Fact]
    public void A_kitchen_ticket_is_for_the_cook_and_an_unusable_shop_link_is_left_out()
    {
        // With an http link, none of the kitchen ticket's lines carries a QR code.
        var ticket = Ticket.Render(Payload("KITCHEN", "\"shopLink\": \"http://shop.example.com/order\","));

        Assert.Equal(
        [
            "BON CUISINE", "Commande #42", "DINE_IN - T4", "2026-12-10 12:30", new string('=', 32),
            "3 x Burger", "   [1,3]: + Cheese", "   [2]: Sans Onion", "1 x Party tray", new string('=', 32),
        ], ticket.Lines);
        Assert.Null(ticket.LogoDataUrl);
    }

    [Fact]
    public void Labels_translate_the_ticket_and_arabic_prints_right_to_left()
    {
        // Labels replace the kitchen header and the order-type name. The order line has no label
        // here, so it stays in the default wording.
        var ticket = Ticket.Render(Payload("KITCHEN",
            "\"labels\": {\"language\": \"ar\", \"kitchen\": \"مطبخ\", \"orderTypes\": {\"DINE_IN\": \"في المطعم\"}},"));

        Assert.True(ticket.RightToLeft);
        Assert.Equal(["مطبخ", "Commande #42", "في المطعم - T4"], ticket.Lines.Take(3));
    }

    [Fact]
    public void Summary_and_test_tickets_print_their_commands()
    {
        var summary = Ticket.Render(Command("SUMMARY", """
            "summary": {"currency": "EUR", "currencyScale": 2, "businessDate": "2026-12-10", "completedCount": 12,
                        "cancelledCount": 1, "byType": [{"orderType": "DINE_IN", "count": 12, "total": "240.00"}],
                        "total": "240.00"}
            """));
        Assert.Equal(
        [
            "Chez Nous", "Centre", new string('=', 32), "SYNTHESE DES COMMANDES POS", "*** NON FISCAL ***",
            "Jour : 2026-12-10", "2026-12-10 18:00", new string('-', 32), "Commandes 12", "Annulees 1",
            "DINE_IN (12) 240.00", new string('-', 32), "TOTAL COMMANDES 240.00 EUR", new string('-', 32),
            "Demande Ana", "Hors commandes annulees. Ne confirme pas les paiements.",
            "Situation a la demande - aucune cloture comptable.",
        ], summary.Lines);

        // A TEST command prints the printer name, the reason and a no-sale notice.
        var test = Ticket.Render(Command("TEST", "\"printer\": {\"name\": \"Front\"}, \"reason\": \"New paper\" "));
        Assert.Contains("Imprimante Front", test.Lines);
        Assert.Contains("Motif New paper", test.Lines);
        Assert.Contains("Test uniquement - aucune vente", test.Lines);
    }

    /// <summary>
    /// Each pair breaks one rule: a lowercase currency, a price with one decimal, unit index 3 on a
    /// quantity of 3, an unknown or incomplete time zone, a receipt asking to open the drawer, a
    /// number sent as a string, or a control character in the table name.
    /// </summary>
    [Theory]
    [InlineData("\"currency\": \"EUR\"", "\"currency\": \"eur\"")]
    [InlineData("\"unitPrice\": \"10.00\"", "\"unitPrice\": \"10.0\"")]
    [InlineData("\"appliedToUnits\": [1]", "\"appliedToUnits\": [3]")]
    [InlineData("\"timezone\": \"UTC\"", "\"timezone\": \"Nowhere/Else\"")]
    [InlineData("\"timezone\": \"UTC\"", "\"timezone\": \"Europe\"")]
    [InlineData("\"openDrawer\": false", "\"openDrawer\": true")]
    [InlineData("\"number\": 42", "\"number\": \"42\"")]
    [InlineData("\"tableName\": \"T4\"", "\"tableName\": \"T4\\u001bp\"")]
    public void A_malformed_payload_fails_as_render_failed(string field, string broken)
    {
        var text = Payload("RECEIPT").GetRawText();
        // This check proves the replacement really changes the payload, so the test cannot pass on
        // unchanged input.
        Assert.Contains(field, text);
        var payload = JsonDocument.Parse(text.Replace(field, broken)).RootElement;

        Assert.Equal("RENDER_FAILED", Assert.Throws<PreparationException>(() => Ticket.Render(payload)).Code);
    }
}
