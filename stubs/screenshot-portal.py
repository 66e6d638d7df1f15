#!/usr/bin/python3
"""A stand-in for the desktop's Screenshot portal (xdg-desktop-portal), which this machine lacks.

It owns org.freedesktop.portal.Desktop on the session bus and answers the two calls Wing's
ScreenPicture makes: Screenshot returns a request path, and that request's Response signal
carries the uri of a picture of the whole X display, taken with ImageMagick's `import`.
Run it inside the desktop session: stubs/screenshot-portal.py &
"""
import os
import subprocess
import tempfile

from gi.repository import Gio, GLib

XML = """
<node>
  <interface name="org.freedesktop.portal.Screenshot">
    <method name="Screenshot">
      <arg type="s" name="parent_window" direction="in"/>
      <arg type="a{sv}" name="options" direction="in"/>
      <arg type="o" name="handle" direction="out"/>
    </method>
    <property name="version" type="u" access="read"/>
  </interface>
</node>
"""
PATH = "/org/freedesktop/portal/desktop"


def picture():
    """The X display as a PNG file; None when it can't be taken."""
    folder = os.environ.get("XDG_RUNTIME_DIR") or tempfile.gettempdir()
    fd, path = tempfile.mkstemp(prefix="Screenshot-", suffix=".png", dir=folder)
    os.close(fd)
    taken = subprocess.run(["import", "-window", "root", path], capture_output=True)
    return path if taken.returncode == 0 and os.path.getsize(path) > 0 else None


def call(connection, sender, path, interface, method, parameters, invocation):
    if method != "Screenshot":
        invocation.return_dbus_error("org.freedesktop.DBus.Error.UnknownMethod", method)
        return
    _, options = parameters.unpack()
    token = options.get("handle_token") or "t" + str(GLib.get_monotonic_time())
    request = f"{PATH}/request/{sender.lstrip(':').replace('.', '_')}/{token}"
    invocation.return_value(GLib.Variant("(o)", (request,)))

    def respond():
        file = picture()
        results = {"uri": GLib.Variant("s", "file://" + file)} if file else {}
        connection.emit_signal(sender, request, "org.freedesktop.portal.Request", "Response",
                               GLib.Variant("(ua{sv})", (0 if file else 2, results)))
        return False

    # The answer follows the call, as a real portal's does after its dialog.
    GLib.timeout_add(100, respond)


def prop(connection, sender, path, interface, name):
    return GLib.Variant("u", 1)


def acquired(connection, name):
    info = Gio.DBusNodeInfo.new_for_xml(XML).interfaces[0]
    connection.register_object(PATH, info, call, prop, None)


Gio.bus_own_name(Gio.BusType.SESSION, "org.freedesktop.portal.Desktop", Gio.BusNameOwnerFlags.NONE,
                 acquired, None, lambda *_: print("screenshot portal: name taken"))
GLib.MainLoop().run()
