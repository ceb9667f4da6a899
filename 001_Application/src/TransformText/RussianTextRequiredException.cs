/*
 * Exception type whose only constructor sets a fixed Russian message.
 */
namespace Application.TransformText;

public sealed class RussianTextRequiredException : Exception
{
    public RussianTextRequiredException()
        : base("Не удалось восстановить русский текст диктовки.")
    {
    }
}
