// Wing's GNOME Shell extension: tapping Ctrl twice runs `wing --bar`.
// Wing writes this file with its own path in place of the marker below.
import GLib from 'gi://GLib';
import Clutter from 'gi://Clutter';
import {Extension} from 'resource:///org/gnome/shell/extensions/extension.js';

const WING = __WING__;
// The keyboard's modifier state is looked at this often; a tap is a press shorter than TAP_MS,
// and two taps no further apart than GAP_MS open Wing.
const POLL_MS = 25;
const TAP_MS = 250;
const GAP_MS = 450;
const OTHERS = Clutter.ModifierType.SHIFT_MASK | Clutter.ModifierType.MOD1_MASK |
    Clutter.ModifierType.SUPER_MASK | Clutter.ModifierType.META_MASK;

export default class WingCtrlTwice extends Extension {
    enable() {
        this._down = false;
        this._pressedAt = 0;
        this._lastTap = 0;
        this._poll = GLib.timeout_add(GLib.PRIORITY_DEFAULT, POLL_MS, () => {
            this._look();
            return GLib.SOURCE_CONTINUE;
        });
    }

    disable() {
        if (this._poll)
            GLib.source_remove(this._poll);
        this._poll = 0;
    }

    _look() {
        const [, , mods] = global.get_pointer();
        const now = GLib.get_monotonic_time() / 1000;
        // Ctrl alone: with Shift, Alt or Super it is a shortcut, not a tap.
        const ctrl = (mods & Clutter.ModifierType.CONTROL_MASK) !== 0 && (mods & OTHERS) === 0;
        if (ctrl && !this._down) {
            this._down = true;
            this._pressedAt = now;
        } else if (!ctrl && this._down) {
            this._down = false;
            if (now - this._pressedAt > TAP_MS) {
                this._lastTap = 0;
            } else if (this._lastTap && now - this._lastTap <= GAP_MS) {
                this._lastTap = 0;
                this._open();
            } else {
                this._lastTap = now;
            }
        }
    }

    _open() {
        try {
            GLib.spawn_async(null, [WING, '--bar'], null, GLib.SpawnFlags.SEARCH_PATH, null);
        } catch (e) {
            logError(e, 'Wing');
        }
    }
}
