using Application;

namespace Api.Web;

/// <summary>
/// The site's help page, which the desktop's tray menu opens (Справка): what the program does, the
/// record shortcut, the three modes and the dictionary, as the program itself tells them.
/// </summary>
internal static class HelpPage
{
    private const string Body =
        "<p>Диктуйте вместо набора в любом окне: зажмите сочетание клавиш, скажите фразу и отпустите — "
        + "текст появится там, где стоит курсор.</p>"
        + "<h2>Диктовка</h2>"
        + "<p>Зажмите Ctrl+Win и говорите, отпустите — и текст будет вставлен. "
        + "В настройках вместо Ctrl+Win можно выбрать Ctrl+Space или правый Ctrl.</p>"
        + "<h2>Режимы</h2>"
        + "<ul><li>«Быстрый» — распознавание на этом компьютере: работает без интернета, данные не уходят на сервер.</li>"
        + "<li>«Грамотный» — чистка речи, пунктуация и ваш словарь, через сервер, с подпиской.</li>"
        + "<li>«Перевод» — диктуете по-русски, вставляется английский текст, через сервер, на тарифе Премиум.</li></ul>"
        + "<p>Режим выбирается в меню трея или по горячей клавише переключения режима.</p>"
        + "<h2>Словарь</h2>"
        + "<p>Слова и названия, как их писать в тексте, по одному в строке, в файле words.txt у вас на компьютере "
        + "(пункт «Словарь…» в меню трея). При чистке или переводе словарь уходит на сервер вместе со звуком, "
        + "при распознавании на компьютере остаётся здесь.</p>"
        + "<p>Тарифы и оплата: <a href=\"/Account/Subscribe\">подписка</a>.</p>";

    public static void Map(IEndpointRouteBuilder app) =>
        app.MapGet("/help", () => Html.Page("Справка " + BrandInfo.ProductName, Body));
}
