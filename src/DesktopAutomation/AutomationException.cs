/*
 * Exception type that carries a short error code alongside its message.
 */
namespace DesktopAutomation;

public sealed class AutomationException(string code, string message) : InvalidOperationException(message)
{
    public string Code { get; } = code;
}
