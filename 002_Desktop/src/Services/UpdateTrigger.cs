/*
 * Whether an update check was started manually or in the background.
 */
namespace Desktop.Services;

public enum UpdateTrigger
{
    Manual,
    Background,
}
