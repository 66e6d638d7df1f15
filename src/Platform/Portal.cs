/*
 * Tmds.DBus proxies for the desktop portal: the screenshot call returns a Request object path,
 * whose Response signal then reports the outcome.
 */
using Tmds.DBus;

namespace Wing.Platform;

[DBusInterface("org.freedesktop.portal.Request")]
public interface IPortalRequest : IDBusObject
{
    Task<IDisposable> WatchResponseAsync(Action<(uint response, IDictionary<string, object> results)> handler, Action<Exception> onError);
}

[DBusInterface("org.freedesktop.portal.Screenshot")]
public interface IScreenshotPortal : IDBusObject
{
    Task<ObjectPath> ScreenshotAsync(string parentWindow, IDictionary<string, object> options);
}
