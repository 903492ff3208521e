using System.Globalization;
using System.Text;
using System.Text.Json;

namespace VelraNor.PrinterAgent.Core;
/// <summary>
/// The sole bounded renderer shared by dispatch and the routing preview: typed JSON → canonical
/// rows (ESC/POS text) ↔ plain lines (the UI preview) ↔ a delivery bitmap. Pure: no clock, no
/// host, no LAN — an identical `payload` renders identical rows (pinning ticket determinism),
/// and there is exactly one set of spacing rules for both surfaces.
/// </summary>
public sealed record Ticket(IReadOnlyList<TicketRow> Rows, string? LogoDataUrl,
    bool RightToLeft = false)
{
    /// <summary>The plain text of every row, as the UI preview shows it.</summary>
    public IReadOnlyList<string> Lines => Rows.Select(row => row.Plain).ToList();
    /// <summary>
    /// Validate and render a payload. The whole method is one failure point: any malformed field
    /// (missing, wrong type, bad currency or timezone) raises `PreparationException`
    /// ("RENDER_FAILED") — callers never see a raw exception or half-built ticket.
    /// </summary>
    public static Ticket Render(JsonElement payload)
    {
        try
        {
            return Build(payload);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException
            or OverflowException or KeyNotFoundException or ArgumentException
            or TimeZoneNotFoundException or InvalidTimeZoneException or System.Security.SecurityException)
        {
            throw new PreparationException("RENDER_FAILED");
        }
    }
    /// <summary>All validation lives here; `Render` only converts any exception class into the
    /// coded failure. Throws freely on any malformed field (typed getters and explicit checks).</summary>
    private static Ticket Build(JsonElement payload)
    {
        // Destructured once so the printed ticket and the preview cannot drift.
        if (payload.GetProperty("schemaVersion").GetInt32() != 1
            || payload.GetProperty("openDrawer").ValueKind != JsonValueKind.False) throw new FormatException();
        // openDrawer must be false here, since drawer payloads go through DrawerCommand; SUMMARY
        // and TEST carry no order or receipt, so they get their own builder.
        string kind = Text(payload, "kind");
        if (kind is "SUMMARY" or "TEST") return CommandTicket(payload, kind);
        if (kind is not ("RECEIPT" or "KITCHEN")) throw new FormatException();
        JsonElement receipt = payload.GetProperty("receipt");
        if (receipt.GetProperty("schemaVersion").GetInt32() != 1) throw new FormatException();
        JsonElement business = receipt.GetProperty("business"), location = receipt.GetProperty("location");
        JsonElement order = payload.GetProperty("order");
        bool kitchen = kind == "KITCHEN";
        // Domain invariants the CLIENT enforced: these silently corrupted money
        // text, or a timezone lookup crashed the worker, when merely typed correctly.
        string currency = Text(order, "currency");
        // Three uppercase ASCII letters, e.g. "EUR"; lowercase letters or digits fail.
        if (currency.Length != 3 || currency.Any(c => c is < 'A' or > 'Z')) throw new FormatException();
        // Every money string must then have exactly this many fraction digits, e.g. scale 2 needs
        // "12.50".
        int scale = order.GetProperty("currencyScale").GetInt32();
        if (scale is < 0 or > 4) throw new FormatException();
        var l = Labels.From(payload);          // order-local display language
        // The printed time is the offset-aware instant converted to the location's zone; an
        // unknown zone id throws, and Render catches it.
        DateTimeOffset submitted = DateTimeOffset.Parse(Text(order, "submittedAt"),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            at = TimeZoneInfo.ConvertTime(submitted, TimeZoneInfo.FindSystemTimeZoneById(Text(location, "timezone")));
        string dateText = at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // Language-pure header: "ORDER"/"COMMANDE"/"طلب" plus the number — the business number
        // is already globally unique; the old customer-facing prefix
        // is dropped for staff copies.
        string header = l.Get("order", "Commande") + " #" + order.GetProperty("number").GetInt32().ToString(CultureInfo.InvariantCulture),
            type = l.OrderType(Text(order, "orderType")),
            tableOrPager = Optional(order, "tableName") is { Length: > 0 } ? Text(order, "tableName")
                : Optional(order, "pagerNumber") is { Length: > 0 }
                    ? l.Get("pager", "Bipeur") + " : " + Text(order, "pagerNumber") : null;
        JsonElement items = payload.GetProperty("items");
        // The order service bounds item count and per-unit modifier fan-out, so these numbers are
        // server-asserted already; re-deriving the bounds here makes the hardened renderer correct
        // against malformed future payloads.
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() is < 1 or > 1_000) throw new FormatException();
        var rows = new List<TicketRow>();
        // GetBoolean throws unless copy is a JSON true or false.
        if (payload.GetProperty("copy").GetBoolean())                    // previously dropped
            rows.Add(TicketRow.Line(l.Get("copy", "*** COPIE ***"), TextSize.Large, true, true));
        if (kitchen)
        {
            rows.Add(TicketRow.Line(l.Get("kitchen", "BON CUISINE"), TextSize.Large, true, true));
            rows.Add(TicketRow.Line(header, TextSize.Huge, true, true));
            // Small room layout (258 px): type and detail on one line — no room-diagram rows.
            rows.Add(TicketRow.Line(tableOrPager is null ? type : type + " - " + tableOrPager, TextSize.Title, true, true));
            rows.Add(TicketRow.Line(dateText, TextSize.Small, false, true));
            rows.Add(TicketRow.Rule('='));
            foreach (JsonElement item in items.EnumerateArray())
            {
                int quantity = Quantity(item);
                rows.Add(TicketRow.Line(quantity + " x " + Text(item, "name"), TextSize.Title, true, false));
                foreach (string change in UnitChanges(item, quantity, l))
                    rows.Add(TicketRow.Line("   " + change, TextSize.Large, false, false));
                // No per-line status markers on the kitchen ticket: a cook
                // reads every line of a ticket that exists, and consumer delivery summaries are
                // not a printed status workflow.
            }
            rows.Add(TicketRow.Rule('='));
        }
        else
        {
            // One centered block: business, address and contact lines — all
            // centered, in a single flow.
            rows.Add(TicketRow.Line(Text(business, "name"), TextSize.Huge, true, true));
            AddOptional(rows, business, "phone", TextSize.Large, true);
            AddOptional(rows, location, "address", TextSize.Normal, false);
            AddOptional(rows, business, "email", TextSize.Small, false);
            rows.Add(TicketRow.Rule('='));
            rows.Add(TicketRow.Line(l.Get("receipt", "RECU"), TextSize.Large, true, true));
            // A RELAY source takes precedence over a cashier, and a cashier that is not an object
            // is ignored.
            if (receipt.TryGetProperty("source", out var source) && source.ValueKind
                == JsonValueKind.String && source.GetString() == "RELAY")
                rows.Add(TicketRow.Line(l.Get("mobileOrder", "Commande mobile"), TextSize.Normal, true, true));
            else if (receipt.TryGetProperty("cashier", out var cashier)
                && cashier.ValueKind == JsonValueKind.Object)
                rows.Add(TicketRow.Line(l.Get("cashier", "Service") + " : " + Text(cashier, "name"),
                    TextSize.Normal, true, true));
            // The table or pager sits beside the type; the order's phone fills that slot
            // only when neither is there.
            rows.Add(TicketRow.Pair(l.Get("date", "Date") + " : " + dateText, header, TextSize.Small, true));
            // The phone fills the right column only when there is no table or pager; otherwise
            // that column is empty.
            string? phoneText = Optional(order, "phoneNumber") is { Length: > 0 }
                ? l.Get("phone", "Telephone") + " : " + Text(order, "phoneNumber") : null;
            rows.Add(TicketRow.Pair(l.Get("type", "Type") + " : " + type,
                tableOrPager ?? phoneText ?? "", TextSize.Small, true));
            string businessDate = Text(order, "businessDate");
            // The business day prints only when it differs from the local submission date, e.g. an
            // order at 00:30 on the 2nd booked to the 1st.
            if (businessDate != at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                rows.Add(TicketRow.Line(l.Get("day", "Jour") + " : " + businessDate, TextSize.Small, false, false));
            rows.Add(TicketRow.Rule('-'));
            // Small column headers: width proportions must match the small table columns.
            rows.Add(TicketRow.Item(l.Get("item", "ITEM"), l.Get("quantity", "QTY"), l.Get("amount", "AMOUNT"),
                TextSize.Small, true));
            rows.Add(TicketRow.Rule('-'));
            foreach (JsonElement item in items.EnumerateArray())
            {
                // Integer quantity, decimal amounts: each line's total is the unit price times the
                // quantity plus every modifier price times the units it applies to.
                int quantity = Quantity(item);
                // For example, unit 4.50 × 3 plus a 0.50 modifier on 2 units gives 13.50 + 1.00 =
                // 14.50.
                decimal total = Amount(item, "unitPrice", scale) * quantity;
                foreach (JsonElement modifier in item.GetProperty("modifiers").EnumerateArray())
                    total += Amount(modifier, "modifierPrice", scale) * modifier.GetProperty("appliedToUnits").GetArrayLength();
                rows.Add(TicketRow.Item(Text(item, "name"), quantity.ToString(CultureInfo.InvariantCulture),
                    Group(total, scale), TextSize.Normal, false));
                foreach (string change in UnitChanges(item, quantity, l))
                    rows.Add(TicketRow.Line("   " + change, TextSize.Small, false, false));
            }
            rows.Add(TicketRow.Rule('-'));
            foreach ((string key, string labelKey, string fallback) in
                     new[] { ("deliveryFee", "delivery", "Livraison"), ("takeawayFee", "takeaway", "A emporter") })
            {
                // A zero fee is still validated as a money string, but no row is printed for it.
                if (Amount(order, key, scale) == 0) continue;
                rows.Add(TicketRow.Pair(l.Get(labelKey, fallback), Money(order, key, scale), TextSize.Normal, false));
            }
            // The printed total is the payload's own figure, never the sum of the lines above.
            rows.Add(TicketRow.Pair(l.Get("total", "TOTAL"), Money(order, "total", scale) + " " + currency, TextSize.Title, true));
            rows.Add(TicketRow.Rule('-'));
            // The thank-you is language-pure — an unconfigured footer falls back to the
            // message's own language; a configured footer stays verbatim.
            rows.Add(TicketRow.Line(Optional(business, "receiptFooter") is { Length: > 0 }
                ? Text(business, "receiptFooter") : l.Get("thanks", "Thank you"),
                TextSize.Normal, false, true));
            // Functionally optional marketing QR row: validated payload text;
            // omitted when the link or code breaks a limit.
            if (ShopCode(payload) is { } shopCode)
                rows.Add(TicketRow.Code(shopCode.Code, shopCode.Link, l.Get("scanShop", "Scan to find us on VelraNor")));
        }
        // Size ceilings: the payload schema is editable, so an oversized
        // list would balloon the preview and per-row render work — bounded after assembly.
        if (rows.Count > 10_000 || rows.Sum(row => row.Plain.Length) > 200_000) throw new FormatException();
        // Kitchen tickets never carry the logo.
        return new Ticket(rows, kitchen ? null : Optional(business, "logoDataUrl"), l.RightToLeft);
    }
    /// <summary>
    /// SUMMARY and TEST run through this builder too: size ceilings and `RightToLeft`
    /// apply identically.
    /// </summary>
    private static Ticket CommandTicket(JsonElement payload, string kind)
    {
        // Command payloads carry business and location at the top level, not under a receipt.
        JsonElement business = payload.GetProperty("business"), location = payload.GetProperty("location");
        var l = Labels.From(payload);
        DateTimeOffset at = TimeZoneInfo.ConvertTime(DateTimeOffset.Parse(Text(payload, "requestedAt"),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            TimeZoneInfo.FindSystemTimeZoneById(Text(location, "timezone")));
        var rows = new List<TicketRow>
        {
            TicketRow.Line(Text(business, "name"), TextSize.Huge, true, true),
            TicketRow.Line(Text(location, "name"), TextSize.Normal, false, true),
            TicketRow.Rule('='),
            TicketRow.Line(kind == "SUMMARY" ? l.Get("summary", "SYNTHESE DES COMMANDES POS")
                : l.Get("test", "TEST IMPRIMANTE"), TextSize.Title, true, true),
            TicketRow.Line(l.Get("nonFiscal", "*** NON FISCAL ***"), TextSize.Small, false, true),
            TicketRow.Line(at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), TextSize.Small, false, true),
            TicketRow.Rule('-'),
        };
        // Built once and placed per kind: after the printer for TEST, after the totals for
        // SUMMARY.
        TicketRow requesterRow = TicketRow.Pair(l.Get("requestedBy", "Demande"),
            Text(payload.GetProperty("requestedBy"), "name"), TextSize.Small, false);
        if (kind == "TEST")
        {
            // Same domain rule as the server's command guard: a test only
            // proves the binding TargetFingerprint — money rules never apply to it.
            rows.Add(TicketRow.Pair(l.Get("printer", "Imprimante"), Text(payload.GetProperty("printer"), "name"),
                TextSize.Normal, false));
            rows.Add(requesterRow);
            rows.Add(TicketRow.Pair(l.Get("reason", "Motif"), Text(payload, "reason"), TextSize.Small, false));
            rows.Add(TicketRow.Rule('-'));
            rows.Add(TicketRow.Line("0123456789 ABCDEFGHIJKLMNOPQRSTUVWXYZ", TextSize.Normal, false, false));
            rows.Add(TicketRow.Line(l.Get("testOnly", "Test uniquement - aucune vente"), TextSize.Large, true, true));
            rows.Add(TicketRow.Rule('-'));
        }
        else
        {
            JsonElement summary = payload.GetProperty("summary");
            string currency = Text(summary, "currency");
            int scale = summary.GetProperty("currencyScale").GetInt32();
            // The same currency and scale rules as an order receipt.
            if (currency.Length != 3 || currency.Any(c => c is < 'A' or > 'Z') || scale is < 0 or > 4)
                throw new FormatException();
            // Index 5 is the date line, so the day lands between the non-fiscal note and the date;
            // reordering the list above moves it.
            rows.Insert(5, TicketRow.Line(l.Get("day", "Jour") + " : " + Text(summary, "businessDate"), TextSize.Large, true, true));
            rows.Add(TicketRow.Pair(l.Get("orders", "Commandes"), Count(summary, "completedCount"), TextSize.Normal, true));
            rows.Add(TicketRow.Pair(l.Get("cancelled", "Annulees"), Count(summary, "cancelledCount"), TextSize.Normal, false));
            JsonElement byType = summary.GetProperty("byType");
            // At most 10 order-type groups.
            if (byType.ValueKind != JsonValueKind.Array || byType.GetArrayLength() > 10) throw new FormatException();
            foreach (JsonElement group in byType.EnumerateArray())
                rows.Add(TicketRow.Pair(l.OrderType(Text(group, "orderType")) + " (" + Count(group, "count") + ")",
                    Money(group, "total", scale), TextSize.Normal, false));
            rows.Add(TicketRow.Rule('-'));
            rows.Add(TicketRow.Pair(l.Get("ordersTotal", "TOTAL COMMANDES"),
                Money(summary, "total", scale) + " " + currency, TextSize.Title, true));
            rows.Add(TicketRow.Rule('-'));
            rows.Add(requesterRow);
            rows.Add(TicketRow.Line(l.Get("summaryNoteCancelled",
                "Hors commandes annulees. Ne confirme pas les paiements."), TextSize.Small, false, false));
            rows.Add(TicketRow.Line(l.Get("summaryNoteOnDemand",
                "Situation a la demande - aucune cloture comptable."), TextSize.Small, false, false));
        }
        return new Ticket(rows, Optional(business, "logoDataUrl"), l.RightToLeft);
    }
    /// <summary>
    /// Receipt business-profile order-links QR row data — absent, malformed, or
    /// too-large payload fields and unencodable text all omit the functionally optional row.
    /// </summary>
    private static (QrCode Code, string Link)? ShopCode(JsonElement payload)
    {
        try
        {
            if (!payload.TryGetProperty("shopLink", out var shop) || shop.ValueKind != JsonValueKind.String) return null;
            string link = shop.GetString() ?? "";
            // Printable ASCII with no spaces, so the ASCII encoding below loses nothing.
            if (link.Length is < 12 or > 400 || !link.StartsWith("https://", StringComparison.Ordinal)
                || link.Any(c => c is < '!' or > '~')) return null; // https + printable ASCII proof, else omitted
            // Byte mode at level M; a link too long for any version throws, and the row is
            // dropped.
            return QrCode.Encode(Encoding.ASCII.GetBytes(link), 1) is { } code ? (code, link) : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }
    /// <summary>A line's quantity — integer and bounded.</summary>
    private static int Quantity(JsonElement item)
    {
        // GetInt32 throws on fractions or values outside int; the accepted range is then 1 to
        // 10000.
        int quantity = item.GetProperty("quantity").GetInt32();
        return quantity is >= 1 and <= 10_000 ? quantity : throw new FormatException();
    }
    /// <summary>
    /// Printed per-unit modifier changes grouped by change: each unit's changes in payload order,
    /// units with the same changes share one line labelled with their unit ranges ("1-3").
    /// </summary>
    private static IEnumerable<string> UnitChanges(JsonElement item, int quantity, Labels labels)
    {
        // One slot per unit; a slot stays null for a unit with no changes.
        var perUnit = new List<string>[quantity];
        foreach (JsonElement modifier in item.GetProperty("modifiers").EnumerateArray())
        {
            int[] units = modifier.GetProperty("appliedToUnits").EnumerateArray()
                .Select(unit => unit.GetInt32()).ToArray();
            // Units are zero-based, distinct and below quantity; an empty list is rejected.
            if (units.Length == 0 || units.Any(unit => unit < 0 || unit >= quantity) || units.Distinct().Count() != units.Length)
                throw new FormatException();
            string change = Text(modifier, "modifierType") switch
            {
                "add" => "+ " + Text(modifier, "modifierName"),
                "remove" => labels.Get("remove", "Sans") + " " + Text(modifier, "modifierName"),
                _ => throw new FormatException(),
            };
            foreach (int unit in units)
                (perUnit[unit] ??= new List<string>()).Add(change);
        }
        // Units whose change lists match in order share one line, and groups follow the first unit
        // of each. For example, quantity 4 with "+ Cheese" on units 0–2 gives "[1-3]: + Cheese",
        // and a single-unit item prints no label.
        return Enumerable.Range(0, quantity).Where(unit => perUnit[unit] is not null)
            .GroupBy(unit => string.Join(", ", perUnit[unit]!))
            .Select(group => (quantity == 1 ? "" : "[" + Ranges(group.ToList()) + "]: ") + group.Key);
    }
    /// <summary>Folds a unit list to ranges (0,1,2,5 → "1-3,6"); only runs of three or more units fold.</summary>
    private static string Ranges(List<int> units)
    {
        var parts = new List<string>();
        int i = 0;
        while (i < units.Count)
        {
            int end = i;
            while (end + 1 < units.Count && units[end + 1] == units[end] + 1) end++;
            // Runs of two stay separate, so units 0,1 print as "1,2" while 0,1,2 print as "1-3";
            // labels are one-based.
            if (end - i >= 2) parts.Add($"{units[i] + 1}-{units[end] + 1}");
            else for (int k = i; k <= end; k++) parts.Add((units[k] + 1).ToString(CultureInfo.InvariantCulture));
            i = end + 1;
        }
        return string.Join(",", parts);
    }
    private static string Count(JsonElement element, string property)
    {
        int count = element.GetProperty(property).GetInt32();
        // A negative count is rejected, and zero prints as "0".
        return count < 0 ? throw new FormatException() : count.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// A non-negative, exactly scale-fraction-digit money string, exactly as sent and
    /// printed — never recomputed with binary floating point. Shape validation; value range is
    /// <c>Amount's</c> (the malformed-payload boundary).
    /// </summary>
    private static string DecimalText(JsonElement element, string property, int scale)
    {
        string text = Text(element, property);
        var parts = text.Split('.');
        // Exactly one dot when scale > 0 and none when scale is 0, with digits only. At scale 2,
        // "1250.00" passes, while "1250.0", ".50" and "-1.00" fail.
        if (parts.Length != (scale == 0 ? 1 : 2) || (scale > 0 && parts[1].Length != scale)
            || parts.Any(part => part.Length == 0 || part.Any(c => c is < '0' or > '9')))
            throw new FormatException();
        return text;
    }
    // Decimal only faults on > 28 significant digits after scale alignment; an oversized value
    // raises OverflowException, which `Render` turns into the coded failure.
    private static decimal Amount(JsonElement element, string property, int scale)
        => decimal.Parse(DecimalText(element, property, scale), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    /// <summary>
    /// Prints the text as sent, grouped, never a reparsed decimal.
    /// </summary>
    private static string Money(JsonElement element, string property, int scale)
        => Group(DecimalText(element, property, scale));
    /// <summary>
    /// Integer amounts of four-plus digits get a grouped display for eye-balling, with NBSP
    /// separators in every rendering surface — ordinary spaces are exactly what line wrapping
    /// splits on (the canonical charset deliberately includes U+00A0, rows/mappings.md).
    /// Advisory: operators reconcile the amount at the paying window.
    /// </summary>
    private static string Group(decimal value, int scale)
        => Group(value.ToString("F" + scale, CultureInfo.InvariantCulture));
    /// <summary>
    /// For example, "1234567.89" becomes "1 234 567.89" with U+00A0 separators; three or fewer
    /// whole digits are left unchanged.
    /// </summary>
    private static string Group(string value)
    {
        int dot = value.IndexOf('.');
        string whole = dot < 0 ? value : value[..dot];
        var grouped = new StringBuilder();
        for (int i = 0; i < whole.Length; i++)
        {
            // A separator goes before each digit that starts a group of three, counted from the
            // right.
            if (i > 0 && (whole.Length - i) % 3 == 0) grouped.Append('\u00A0');
            grouped.Append(whole[i]);
        }
        return grouped + (dot < 0 ? "" : value[dot..]);
    }
    private static string Text(JsonElement element, string property)
    {
        // A JSON null throws here, and a non-string value makes GetString throw
        // InvalidOperationException.
        string value = element.GetProperty(property).GetString() ?? throw new FormatException();
        // Bounded length and no control characters other than tab and line breaks.
        return value.Length is < 1 or > 8_000 || value.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'))
            ? throw new FormatException() : value;
    }
    /// <summary>
    /// Missing and JSON null both give null; a non-string value throws.
    /// </summary>
    private static string? Optional(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.GetString() : null;
    private static void AddOptional(List<TicketRow> rows, JsonElement element, string property, TextSize size, bool bold)
    {
        // An empty string counts as absent, so Text's minimum length never rejects an optional
        // field.
        if (!string.IsNullOrEmpty(Optional(element, property))) rows.Add(TicketRow.Line(Text(element, property), size, bold, true));
    }
    /// <summary>The optional UI `receipt.labels` bundle (order's snapshotted locale); partial or
    /// absent bundles fall back to French.</summary>
    private sealed record Labels(JsonElement? Source)
    {
        /// <summary>Right to left for `ar`; an unknown or absent language prints left to right.</summary>
        public bool RightToLeft => Source is { } s
            && s.TryGetProperty("language", out var language) && language.ValueKind == JsonValueKind.String
            && language.GetString() == "ar";
        /// <summary>
        /// Labels must be an object; any other kind means no bundle, and every label falls back.
        /// </summary>
        public static Labels From(JsonElement payload) => new(
            payload.TryGetProperty("labels", out var labels) && labels.ValueKind == JsonValueKind.Object ? labels : null);
        public string Get(string key, string fallback) => Source is { } bundle
            && bundle.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? Word(value) : fallback;
        /// <summary>An unknown future type prints its raw key, as the old web bundle did.</summary>
        public string OrderType(string type) => Source is { } bundle
            && bundle.TryGetProperty("orderTypes", out var map) && map.ValueKind == JsonValueKind.Object
            && map.TryGetProperty(type, out var value) && value.ValueKind == JsonValueKind.String
            ? Word(value) : type;
        /// <summary>
        /// Bundles are untrusted input: a wrong-typed value must throw inside `Render`'s
        /// single failure point (never abort dispatch) and the charset must stay printable;
        /// the label budget (200 chars) matches <c>KitchenLabels</c> server-side.
        /// </summary>
        private static string Word(JsonElement value)
        {
            // Stricter than Text: tabs and line breaks are rejected too, and the limit is 200.
            string word = value.GetString() ?? throw new FormatException();
            // Adversarial region rule (locale-bundles.md) symmetric to kitchen labels.
            return word.Length is < 1 or > 200 || word.Any(char.IsControl)
                ? throw new FormatException() : word;
        }
    }
}
