/*
 * Tests that term replacement writes known terms into text with their given spelling, and that
 * doubt replacement keeps or swaps chosen words while recording each occurrence's start, length
 * and choice index.
 */
using Application.TransformText;
using Desktop.Services;
using Xunit;

namespace Desktop.Tests;

public sealed class LocalTermReplacerTests
{
    [Theory]
    [InlineData("открой джира", "Jira", "открой Jira")]
    [InlineData("заказ для ромашка опт", "Ромашка Опт", "заказ для Ромашка Опт")]
    [InlineData("пять задач", "Ромашка Опт", "пять задач")]
    [InlineData("ага, понял", "Go", "ага, понял")]
    [InlineData("открой джира", "", "открой джира")]
    public void Replace(string text, string terms, string expected)
    {
        // An empty terms string becomes an empty list, because splitting it would yield one empty
        // term.
        var (result, replacements) = LocalTermReplacer.Replace(text, terms.Length == 0 ? [] : terms.Split('|'));

        Assert.Equal(expected, result);
        // Replacements are reported exactly when the text changed.
        Assert.Equal(expected != text, replacements.Count > 0);
    }
}

public sealed class DoubtTextReplacerTests
{
    private static readonly CleanupDoubt First = new("сет", 1, ["счёт"]);
    private static readonly CleanupDoubt Second = new("сет", 2, ["сайт"]);

    [Fact]
    public void SourceChoices_KeepText_AndMarkEachOccurrence()
    {
        // The choice for "нет" matches nothing in the text, so only two spans are expected.
        var result = DoubtTextReplacer.Build("Сет клиенту и сет", [new(First, "сет"), new(Second, "сет"), new(new CleanupDoubt("нет"), "да")]);

        Assert.Equal("Сет клиенту и сет", result.Text);
        Assert.Equal([new DoubtTextSpan(0, 3, 0), new DoubtTextSpan(14, 3, 1)], result.Spans);
    }

    [Fact]
    public void Replacement_KeepsCapital_AndShiftsLaterSpans()
    {
        var result = DoubtTextReplacer.Build("Сет клиенту и сет", [new(First, "счёт"), new(Second, "сайт")]);

        Assert.Equal("Счёт клиенту и сайт", result.Text);
        // "Счёт" is one character longer than "Сет", so the second span moves from 14 to 15.
        Assert.Equal([new DoubtTextSpan(0, 4, 0), new DoubtTextSpan(15, 4, 1)], result.Spans);
    }
}
