/*
 * Tmds.DBus proxies for the AT-SPI accessibility stack: org.a11y.Bus on the session bus gives the
 * address of the separate accessibility bus, where the atspi interfaces read an object's tree,
 * role, state, extents and text, and edit text.
 */
using Tmds.DBus;

namespace Wing.Reader;

[DBusInterface("org.a11y.Bus")]
public interface IA11yBus : IDBusObject
{
    /// <summary>
    /// A second connection to this address is needed before any atspi object can be reached.
    /// </summary>
    Task<string> GetAddressAsync();
}

[DBusInterface("org.freedesktop.DBus")]
public interface IBusDaemon : IDBusObject
{
    /// <summary>
    /// Maps a bus name, such as one from GetChildren, to its owning process ID.
    /// </summary>
    Task<uint> GetConnectionUnixProcessIDAsync(string name);
}

[DBusInterface("org.a11y.Status")]
public interface IA11yStatus : IDBusObject
{
    Task SetAsync(string prop, object val);
}

[DBusInterface("org.a11y.atspi.Accessible")]
public interface IAccessible : IDBusObject
{
    /// <summary>
    /// Each child is a bus name and object path; children may live in other processes.
    /// </summary>
    Task<(string Name, ObjectPath Path)[]> GetChildrenAsync();
    Task<IDictionary<string, string>> GetAttributesAsync();
    /// <summary>
    /// The object's role as its AT-SPI role number.
    /// </summary>
    Task<uint> GetRoleAsync();
    /// <summary>
    /// The object's state set as AT-SPI bit words.
    /// </summary>
    Task<uint[]> GetStateAsync();
    Task<string[]> GetInterfacesAsync();
    /// <summary>
    /// Reads one property of this interface by name, boxed as object.
    /// </summary>
    Task<object> GetAsync(string prop);
}

[DBusInterface("org.a11y.atspi.Component")]
public interface IComponent : IDBusObject
{
    /// <summary>
    /// coordType: 0 = screen, 1 = window. Returns (x, y, width, height).
    /// </summary>
    Task<(int X, int Y, int Width, int Height)> GetExtentsAsync(uint coordType);
}

[DBusInterface("org.a11y.atspi.Document")]
public interface IDocument : IDBusObject
{
    Task<string> GetAttributeValueAsync(string attribute);
}

[DBusInterface("org.a11y.atspi.EditableText")]
public interface IEditableText : IDBusObject
{
    Task<bool> SetTextContentsAsync(string newContents);
    Task<bool> DeleteTextAsync(int startPos, int endPos);
    Task<bool> InsertTextAsync(int position, string text, int length);
}

[DBusInterface("org.a11y.atspi.Text")]
public interface IText : IDBusObject
{
    /// <summary>
    /// An endOffset of -1 reads to the end of the text.
    /// </summary>
    Task<string> GetTextAsync(int startOffset, int endOffset);
    /// <summary>
    /// coordType as in Component.GetExtents: 0 screen, 1 window.
    /// </summary>
    Task<(int X, int Y, int Width, int Height)> GetCharacterExtentsAsync(int offset, uint coordType);
    Task<(int X, int Y, int Width, int Height)> GetRangeExtentsAsync(int startOffset, int endOffset, uint coordType);
    Task<int> GetNSelectionsAsync();
    /// <summary>
    /// selectionNum runs from zero to GetNSelections minus one.
    /// </summary>
    Task<(int StartOffset, int EndOffset)> GetSelectionAsync(int selectionNum);
    Task<object> GetAsync(string prop);
}
