using Avalonia;
using Tmds.DBus;

namespace Wing.Reader;

/// <summary>
/// The box in a window where the user types, with where it is on the screen and what it holds.
/// The element is its AT-SPI object: the bus name and path that serve it.
/// </summary>
public sealed record ComposeBox((string Bus, ObjectPath Path)? Element, Rect Frame, string Value)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Value);
}
