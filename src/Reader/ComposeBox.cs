using System.Windows;
using System.Windows.Automation;

namespace Wing.Reader;

/// <summary>
/// The box in a window where the user types, with where it is on the screen and what it holds.
/// </summary>
public sealed record ComposeBox(AutomationElement? Element, Rect Frame, string Value)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Value);
}
