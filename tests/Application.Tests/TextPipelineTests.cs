/*
 * Runs the text-cleanup pieces as pure static calls with no database or services. The pieces are:
 * normalizers for currency, spoken symbols and spoken numbers; a leading-filler cutter; a
 * Russian-language guard; the prompt builder; the JSON reply parser; and the guards that judge the
 * model's cleanup against the dictated source.
 */
using Application.TransformText;
using Xunit;

namespace Application.Tests;

public class TextPipelineTests
{
    [Fact]
    public void TextNormalizer_RunsEveryStepInOrder()
    {
        // This one input goes through the combined normalizer: the currency, the thousands word
        // and the spoken phone digits all change. Three replacements are recorded for it.
        var (text, replacements) = TextNormalizer.Apply(
            "Переведи 5 тысяч рублей, мой телефон восемь девятьсот шестнадцать сто двадцать три сорок пять шестьдесят семь");

        Assert.Equal("Переведи 5000 ₽, мой телефон 8 916 123-45-67", text);
        Assert.Equal(3, replacements.Count);
    }

    /// <summary>
    /// Only digit amounts followed by a currency word or abbreviation are rewritten. An amount
    /// written as a word and an adjective formed from the currency word stay as they are. The
    /// period after an abbreviation is kept to end the sentence.
    /// </summary>
    [Theory]
    [InlineData("Стоит 500 рублей в месяц", "Стоит 500 ₽ в месяц")]
    [InlineData("Бюджет 1,5 млн рублей", "Бюджет 1 500 000 ₽")]
    [InlineData("Отдал 20 долларов и 15,50 евро", "Отдал 20 $ и 15,50 €")]
    [InlineData("Было 300 руб. Потом больше", "Было 300 ₽. Потом больше")]
    [InlineData("Пятьсот рублей наличными", "Пятьсот рублей наличными")]
    [InlineData("Рублевый счет 40", "Рублевый счет 40")]
    public void CurrencyTextNormalizer_WritesAmountsWithSign(string input, string expected)
        => Assert.Equal(expected, CurrencyTextNormalizer.Apply(input).Text);

    /// <summary>
    /// A symbol word is replaced only between two words it joins. A hyphen joins them with no
    /// spaces, a dash keeps spaces, and a slash joins them. In the doubled case only the first
    /// hyphen word is replaced, and the second stays as a word. The phrase for a decimal fraction
    /// is left alone.
    /// </summary>
    [Theory]
    [InlineData("файл отчет дефис финал", "файл отчет-финал")]
    [InlineData("вопрос тире ответ", "вопрос - ответ")]
    [InlineData("дом пять дробь два", "дом пять/два")]
    [InlineData("слово дефис пишется так", "слово дефис пишется так")]
    [InlineData("десятичная дробь два", "десятичная дробь два")]
    [InlineData("файл отчет дефис дефис финал", "файл отчет-дефис финал")]
    public void SpokenSymbolNormalizer_ReplacesOnlySymbolUses(string input, string expected)
        => Assert.Equal(expected, SpokenSymbolNormalizer.Apply(input).Text);

    [Fact]
    public void SpokenNumberNormalizer_KeepsUnitAfterTeenInItsOwnGroup()
        => Assert.Equal("8 911 2 30", SpokenNumberNormalizer.Apply("восемь девятьсот одиннадцать два тридцать").Text);

    [Fact]
    public void PromptBuilder_LeanCleanThenTranslate_KeepsTerms()
        => Assert.Contains("Kubernetes", TransformPromptBuilder.BuildPrompt(
            "кубер", CleanupModeId.Light, TranslationTargetId.English, ["Kubernetes"], PromptVariantId.Lean).System);

    /// <summary>
    /// Fillers are cut only from the start, and the first remaining letter is capitalized. When
    /// cutting would leave too little, or the word is used with a meaning and not as a filler, the
    /// text is kept and only capitalized.
    /// </summary>
    [Theory]
    [InlineData("ну, короче, отправь письмо завтра", "Отправь письмо завтра")]
    [InlineData("эм, слушай, ну, давай созвонимся", "Слушай, давай созвонимся")]
    [InlineData("ну, да", "Ну, да")]
    [InlineData("короче, чем надо", "Короче, чем надо")]
    public void LeadingFillerCutter_CutsOnlyLeadingFillers(string input, string expected)
        => Assert.Equal(expected, LeadingFillerCutter.Apply(input).Text);

    [Theory]
    [InlineData("Привіт, як справи", RussianTextIssue.NonRussianLetters)]
    [InlineData("що це таке", RussianTextIssue.NonRussianWords)]
    [InlineData("будь здоров, пиши на test@що.ua", RussianTextIssue.None)]
    public void RussianTextGuard_FlagsUkrainianAndBelarusian(string input, RussianTextIssue expected)
        => Assert.Equal(expected, RussianTextGuard.FindIssue(input));

    [Fact]
    public void PromptBuilder_AsksForDoubtsJson_AndParserReadsIt()
    {
        var prompt = TransformPromptBuilder.BuildPrompt("запусти пруд", CleanupModeId.Light, TranslationTargetId.None);
        Assert.Equal("cleanup_doubts", prompt.ResponseFormat!.SchemaName);

        // The parser accepts a reply wrapped in a fenced json block and splits the comma-separated
        // alternatives string into a list.
        var response = CleanupResponseParser.Parse(
            "```json\n{\"text\":\"Запусти пруд\",\"doubts\":[{\"source\":\"пруд\",\"occurrence\":1,\"alternatives\":\"прод, пруд\"}]}\n```");
        Assert.Equal("Запусти пруд", response!.Text);
        Assert.Equal(["прод", "пруд"], response.Doubts![0].Alternatives!);

        // The guard drops the alternative that equals the source word, leaving only "прод".
        var evaluation = CleanupDoubtGuard.Evaluate("запусти пруд", response.Text, response.Doubts);
        Assert.False(evaluation.RejectResponse);
        Assert.Equal(["прод"], evaluation.Doubts[0].Alternatives!);
    }

    /// <summary>
    /// The inputs are plain text, truncated JSON, doubts that are not an array, and a top-level
    /// array instead of an object.
    /// </summary>
    [Theory]
    [InlineData("Просто текст")]
    [InlineData("{\"text\":")]
    [InlineData("{\"text\":\"a\",\"doubts\":5}")]
    [InlineData("[\"text\"]")]
    public void CleanupResponseParser_ReturnsNullForNonJsonOrBrokenJson(string completed)
        => Assert.Null(CleanupResponseParser.Parse(completed));

    [Fact]
    public void PromptBuilder_WithContext_AsksForCandidateSchema()
    {
        var context = new DictationContext("Terminal", null, ["выкатили прод"], null, null);
        var prompt = TransformPromptBuilder.BuildPrompt("запусти пруд", CleanupModeId.Light, TranslationTargetId.None, context: context);

        // Passing a dictation context switches the response schema and puts each recent phrase
        // into the user prompt inside phrase tags.
        Assert.Equal("context_cleanup", prompt.ResponseFormat!.SchemaName);
        Assert.Contains("<phrase>выкатили прод</phrase>", prompt.User);
    }

    private static readonly DictationContext Context = new("Terminal", null, ["вчера выкатили прод без миграций"], null, null);

    /// <summary>
    /// Reasons tell whether a candidate would apply, and in no row is the response rejected. A
    /// replacement must appear in the context and sound close to the source, and the source must
    /// appear in the text. When the model has already applied the candidate, ShadowText holds the
    /// text with the dictated word put back.
    /// </summary>
    [Theory]
    [InlineData("Запусти пруд на сервере", null, null, "not_offered", null)]
    [InlineData("Запусти пруд на сервере", "пруд", "прод", "would_apply", null)]
    [InlineData("Запусти прод на сервере", "пруд", "прод", "would_apply_restored", "Запусти пруд на сервере")]
    [InlineData("Запусти пруд на сервере", "пруд", "прыжок", "replacement_not_in_context", null)]
    [InlineData("Запусти пруд на сервере", "пруд", "миграций", "sound_mismatch", null)]
    [InlineData("Запусти пруд на сервере", "озеро", "прод", "source_missing", null)]
    public void ContextCandidateGuard_JudgesCandidateWithoutApplyingIt(
        string response, string? from, string? to, string reason, string? shadow)
    {
        var candidate = from is null ? null : new ContextCleanupCandidate(from, to!);
        var evaluation = ContextCandidateGuard.Evaluate("запусти пруд на сервере", response, candidate, Context);

        Assert.Equal(reason, evaluation.Reason);
        Assert.False(evaluation.RejectResponse);
        Assert.Equal(shadow, evaluation.ShadowText);
    }

    [Fact]
    public void ContextCandidateGuard_RejectsReplyThatCopiesContext()
    {
        // The reply repeats the context phrase, so the guard rejects the whole response even
        // though no candidate was offered.
        var evaluation = ContextCandidateGuard.Evaluate(
            "запусти пруд", "Запусти пруд. Вчера выкатили прод без миграций", null, Context);

        Assert.True(evaluation.RejectResponse);
        Assert.Equal(ContextCandidateStatus.Rejected, evaluation.Status);
    }

    /// <summary>
    /// Polishing removes wrapping quotes and source tags, turns a long dash into a spaced hyphen
    /// and removes the space before a period. A chatty reply that drifts from the request falls
    /// back to the capitalized source. A reply that only drops fillers is kept.
    /// </summary>
    [Theory]
    [InlineData("ну отправь отчет — завтра", "«Отправь отчет — завтра»", "Отправь отчет - завтра")]
    [InlineData("задиплой ветку в докер", "<source>\nзадеплой ветку в Docker .\n</source>", "Задеплой ветку в Docker.")]
    [InlineData("напиши коллегам что релиз переносится на среду после обеда",
        "Конечно! Вот вежливое письмо для ваших коллег о переносе", "Напиши коллегам что релиз переносится на среду после обеда")]
    [InlineData("ээ ну типа короче отправь письмо вот", "Отправь письмо.", "Отправь письмо.")]
    public void CleanupFidelityGuard_PolishesOrFallsBackToSource(string source, string completed, string expected)
        => Assert.Equal(expected, CleanupFidelityGuard.PolishCleanup(source, completed));

    /// <summary>
    /// A Latin word inside Russian text still counts as Russian. Mostly Latin text does not, and
    /// digits alone do not.
    /// </summary>
    [Theory]
    [InlineData("Задеплой ветку в Docker", true)]
    [InlineData("Deploy the branch to прод", false)]
    [InlineData("12345", false)]
    public void CleanupFidelityGuard_IsMostlyRussian(string text, bool expected)
        => Assert.Equal(expected, CleanupFidelityGuard.IsMostlyRussian(text));
}
