using System.Collections;
using System.Globalization;
using System.Net;
using System.Text;

namespace Api.Web;

/// <summary>
/// Plain HTML for the browser pages: a page frame, encoding, and tables built from the public
/// properties of the application's records.
/// </summary>
internal static class Html
{
    public static IResult Page(string title, string body, int statusCode = StatusCodes.Status200OK) =>
        Results.Content(
            $"<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>{E(title)}</title></head>"
            + $"<body><h1>{E(title)}</h1>{body}</body></html>",
            "text/html; charset=utf-8",
            Encoding.UTF8,
            statusCode);

    /// <summary>
    /// Encodes a value for HTML; dates are shown in UTC and numbers in invariant form.
    /// </summary>
    public static string E(object? value) => WebUtility.HtmlEncode(value switch
    {
        null => string.Empty,
        DateTime date => date.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + " UTC",
        DateTimeOffset moment => moment.UtcDateTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + " UTC",
        decimal amount => amount.ToString("0.00", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    });

    /// <summary>
    /// One row per item and one column per public property; <paramref name="lead"/> adds a first
    /// column of ready HTML, such as a link.
    /// </summary>
    public static string Table<T>(IEnumerable<T> rows, Func<T, string>? lead = null) =>
        Table(typeof(T), rows.Cast<object>(), lead == null ? null : row => lead((T)row));

    /// <summary>
    /// One row per public property of <paramref name="item"/>, so a summary record reads as a list
    /// of figures.
    /// </summary>
    public static string Fields(object item)
    {
        var html = new StringBuilder("<table border=\"1\">");
        foreach (var property in item.GetType().GetProperties())
            html.Append("<tr><th>").Append(E(property.Name)).Append("</th><td>")
                .Append(Cell(property.GetValue(item))).Append("</td></tr>");
        return html.Append("</table>").ToString();
    }

    private static string Table(Type type, IEnumerable<object> rows, Func<object, string>? lead)
    {
        var properties = type.GetProperties();
        var html = new StringBuilder("<table border=\"1\"><tr>");
        if (lead != null)
            html.Append("<th></th>");
        foreach (var property in properties)
            html.Append("<th>").Append(E(property.Name)).Append("</th>");
        html.Append("</tr>");
        foreach (var row in rows)
        {
            html.Append("<tr>");
            if (lead != null)
                html.Append("<td>").Append(lead(row)).Append("</td>");
            foreach (var property in properties)
                html.Append("<td>").Append(Cell(property.GetValue(row))).Append("</td>");
            html.Append("</tr>");
        }

        return html.Append("</table>").ToString();
    }

    /// <summary>
    /// A list becomes a nested table (a dash when empty) and a nested record its own field table.
    /// </summary>
    private static string Cell(object? value)
    {
        if (value is null or string or IFormattable || value.GetType().IsPrimitive)
            return E(value);
        if (value is not IEnumerable list)
            return Fields(value);
        var items = list.Cast<object>().ToList();
        return items.Count == 0 ? "—" : Table(items[0].GetType(), items, null);
    }

    /// <summary>
    /// A drop-down of an enum's names with an empty first choice; the current value is selected.
    /// </summary>
    public static string Select<TEnum>(string name, TEnum? current, bool allowEmpty = true) where TEnum : struct, Enum
    {
        var html = new StringBuilder($"<select name=\"{name}\">");
        if (allowEmpty)
            html.Append("<option value=\"\"></option>");
        foreach (var value in Enum.GetValues<TEnum>())
            html.Append($"<option{(Equals(value, current) ? " selected" : "")}>{value}</option>");
        return html.Append("</select>").ToString();
    }

    /// <summary>
    /// The value sent by a <see cref="Select{TEnum}"/> drop-down; its empty choice sends an empty
    /// value, which is read as not set.
    /// </summary>
    public static TEnum? Chosen<TEnum>(string? value) where TEnum : struct, Enum =>
        Enum.TryParse<TEnum>(value, out var chosen) ? chosen : null;
}
