#!/usr/bin/python3
"""A small GTK chat window for the tests: a title, a few lines from each side, and an entry.

Usage: chat.py TITLE [LINE ...]   (a line "You: ..." sits on the right, others on the left)
A line read from standard input later is added to the conversation, so a test can make the
other person write something new. With no lines the window holds only its entry.
"""
import sys
import gi
gi.require_version("Gtk", "3.0")
from gi.repository import Gtk, GLib

title = sys.argv[1] if len(sys.argv) > 1 else "Chat"
window = Gtk.Window(title=title)
window.set_default_size(640, 480)
box = Gtk.Box(orientation=Gtk.Orientation.VERTICAL, spacing=8, margin=12)
header = Gtk.Label(label=title.split(" - ")[0])
box.pack_start(header, False, False, 0)
lines = Gtk.Box(orientation=Gtk.Orientation.VERTICAL, spacing=6)
box.pack_start(lines, True, True, 0)


def add(line):
    mine = line.startswith("You: ")
    label = Gtk.Label(label=line[5:] if mine else line.split(": ", 1)[-1])
    label.set_halign(Gtk.Align.END if mine else Gtk.Align.START)
    lines.pack_start(label, False, False, 0)
    label.show()


for line in sys.argv[2:]:
    add(line)
entry = Gtk.Entry()
entry.set_placeholder_text("Type a message")
box.pack_end(entry, False, False, 0)
window.add(box)
window.connect("destroy", Gtk.main_quit)
window.show_all()
entry.grab_focus()


def more(source, condition):
    line = source.readline()
    if not line:
        return False
    add(line.rstrip("\n"))
    return True


GLib.io_add_watch(sys.stdin, GLib.IO_IN | GLib.IO_HUP, more)
Gtk.main()
