/*
 * Turns URL-encoded CloudPayments notification bodies into typed input records. ParseForm splits
 * the body into a case-insensitive key/value map. Each Parse*Input method then builds its record
 * from that map through the Get helpers, passing fields in the record's constructor order. A
 * missing, blank or unparseable field becomes null instead of an error, so callers must check the
 * nullable fields themselves.
 */
using System.Globalization;
using Application.CloudPayments.Check;
using Application.CloudPayments.Fail;
using Application.CloudPayments.Pay;
using Application.CloudPayments.Recurrent;

namespace Application.CloudPayments;

/// <summary>
/// Parses the application/x-www-form-urlencoded notification bodies CloudPayments posts to the
/// Pay/Fail/Check and Recurrent endpoints. Pure/static; no I/O.
/// </summary>
public static class CloudPaymentsFormParser
{
    /// <summary>Parses the raw request body into a case-insensitive key/value dictionary (URL-decoded).</summary>
    public static IReadOnlyDictionary<string, string> ParseForm(string body)
    {
        // Null, empty or whitespace bodies give an empty map, so every Get on it returns null and
        // each typed input comes back with all fields null.
        if (string.IsNullOrWhiteSpace(body))
        {
            return new Dictionary<string, string>();
        }

        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Empty segments are dropped, so "a=1&&b=2" yields two pairs.
        foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = pair.IndexOf('=');
            // Segments without '=' are ignored. Splitting at the first '=' keeps any later '=' in
            // the value, so "x=a=b" gives key x and value "a=b".
            if (index < 0)
            {
                continue;
            }

            // '+' is turned into a space before unescaping, so "A+B" becomes "A B" while an
            // encoded plus "a%2Bb" still decodes to "a+b". Reversing the two steps would turn real
            // plus signs into spaces.
            var key = Uri.UnescapeDataString(pair[..index].Replace('+', ' '));
            var value = Uri.UnescapeDataString(pair[(index + 1)..].Replace('+', ' '));
            if (!string.IsNullOrEmpty(key))
            {
                // Keys with empty names are dropped. On duplicates, including keys that differ
                // only in case, the last occurrence wins.
                dict[key] = value;
            }
        }

        return dict;
    }

    public static CloudPaymentsCheckInput ParseCheckInput(string body)
    {
        var form = ParseForm(body);
        return new CloudPaymentsCheckInput(
            GetLong(form, "TransactionId"),
            GetDecimal(form, "Amount"),
            Get(form, "Currency"),
            Get(form, "InvoiceId"),
            Get(form, "AccountId"),
            Get(form, "SubscriptionId"),
            Get(form, "Email"),
            Get(form, "Description"));
    }

    public static CloudPaymentsPayInput ParsePayInput(string body)
    {
        var form = ParseForm(body);
        return new CloudPaymentsPayInput(
            GetLong(form, "TransactionId"),
            GetDecimal(form, "Amount"),
            Get(form, "Currency"),
            Get(form, "InvoiceId"),
            Get(form, "AccountId"),
            Get(form, "SubscriptionId"),
            Get(form, "Status"),
            Get(form, "OperationType"),
            Get(form, "Email"),
            Get(form, "Description"),
            Get(form, "Token"));
    }

    public static CloudPaymentsFailInput ParseFailInput(string body)
    {
        var form = ParseForm(body);
        return new CloudPaymentsFailInput(
            GetLong(form, "TransactionId"),
            GetDecimal(form, "Amount"),
            Get(form, "Currency"),
            Get(form, "InvoiceId"),
            Get(form, "AccountId"),
            Get(form, "SubscriptionId"),
            Get(form, "Reason"),
            GetInt(form, "ReasonCode"),
            Get(form, "OperationType"),
            Get(form, "Email"),
            Get(form, "Description"));
    }

    public static CloudPaymentsRecurrentInput ParseRecurrentInput(string body)
    {
        var form = ParseForm(body);
        return new CloudPaymentsRecurrentInput(
            Get(form, "Id"),
            Get(form, "AccountId"),
            Get(form, "Status"),
            GetDecimal(form, "Amount"),
            Get(form, "Currency"),
            Get(form, "Email"),
            Get(form, "Description"),
            Get(form, "Interval"),
            GetInt(form, "Period"));
    }

    /// <summary>
    /// Blank values count as missing, so the numeric helpers below receive null and return null.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> form, string key) =>
        form.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    private static long? GetLong(IReadOnlyDictionary<string, string> form, string key) =>
        long.TryParse(Get(form, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// NumberStyles.Number with the invariant culture accepts "1,000.50" as 1000.50. GetLong and
    /// GetInt use NumberStyles.Integer, which rejects "12.0" and yields null.
    /// </summary>
    private static decimal? GetDecimal(IReadOnlyDictionary<string, string> form, string key) =>
        decimal.TryParse(Get(form, key), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static int? GetInt(IReadOnlyDictionary<string, string> form, string key) =>
        int.TryParse(Get(form, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
}
