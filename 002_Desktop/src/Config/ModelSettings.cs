namespace Desktop.Config;

public static class ModelSettings
{
    /// <summary>Адрес файла модели GigaAM v3 для загрузки.</summary>
    public static string Url { get; } =
        DesktopAppConfiguration.Instance["Model:Url"] ?? "http://localhost:8090/gigaam-v3.onnx";
}
