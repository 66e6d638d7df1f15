#!/usr/bin/python3
"""A stand-in for GNOME Shell's extension service, which this machine lacks (the Shell is a whole host).

It owns org.gnome.Shell on the session bus and answers what Wing's DoubleCtrl asks of
/org/gnome/Shell: the org.gnome.Shell.Extensions property ShellVersion, and GetExtensionInfo.
Like a running Shell, it knows the user extensions that were installed when it started: one of
those reports state 1 (enabled) or 2 (disabled) from gsettings' enabled-extensions, and one
installed since reports nothing until the next start, as a Shell does until the next login.
Run it inside the desktop session, with gsettings working: stubs/gnome-shell.py [VERSION] &
"""
import json
import os
import subprocess
import sys

from gi.repository import Gio, GLib

VERSION = sys.argv[1] if len(sys.argv) > 1 else "46.0"
XML = """
<node>
  <interface name="org.gnome.Shell.Extensions">
    <method name="GetExtensionInfo">
      <arg type="s" name="uuid" direction="in"/>
      <arg type="a{sv}" name="info" direction="out"/>
    </method>
    <property name="ShellVersion" type="s" access="read"/>
  </interface>
</node>
"""
DATA = os.environ.get("XDG_DATA_HOME") or os.path.join(os.path.expanduser("~"), ".local", "share")
FOLDER = os.path.join(DATA, "gnome-shell", "extensions")


def installed():
    found = {}
    for uuid in os.listdir(FOLDER) if os.path.isdir(FOLDER) else []:
        try:
            with open(os.path.join(FOLDER, uuid, "metadata.json")) as f:
                found[uuid] = json.load(f)
        except (OSError, ValueError):
            pass
    return found


KNOWN = installed()


def enabled():
    out = subprocess.run(["gsettings", "get", "org.gnome.shell", "enabled-extensions"], capture_output=True, text=True)
    return out.stdout


def call(connection, sender, path, interface, method, parameters, invocation):
    if method != "GetExtensionInfo":
        invocation.return_dbus_error("org.freedesktop.DBus.Error.UnknownMethod", method)
        return
    (uuid,) = parameters.unpack()
    info = {}
    if uuid in KNOWN:
        state = 1.0 if f"'{uuid}'" in enabled() else 2.0
        info = {"uuid": GLib.Variant("s", uuid), "name": GLib.Variant("s", KNOWN[uuid].get("name", uuid)),
                "state": GLib.Variant("d", state)}
    invocation.return_value(GLib.Variant("(a{sv})", (info,)))


def prop(connection, sender, path, interface, name):
    return GLib.Variant("s", VERSION)


def acquired(connection, name):
    info = Gio.DBusNodeInfo.new_for_xml(XML).interfaces[0]
    connection.register_object("/org/gnome/Shell", info, call, prop, None)


Gio.bus_own_name(Gio.BusType.SESSION, "org.gnome.Shell", Gio.BusNameOwnerFlags.NONE,
                 acquired, None, lambda *_: print("gnome shell stand-in: name taken"))
GLib.MainLoop().run()
