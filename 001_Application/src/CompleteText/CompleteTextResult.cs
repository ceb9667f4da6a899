/*
 * Reply carrying only the completion text; token counts are stored as Usage rows instead.
 */
namespace Application.CompleteText;

public record CompleteTextResult(string Text);
