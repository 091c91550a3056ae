namespace ElraVel.Engine.Input;

/// <summary>
/// Which keys the viewer sends as key presses rather than as the text they type, and which of those
/// Windows marks as extended. Takes virtual-key codes, the values <c>System.Windows.Forms.Keys</c> uses.
/// </summary>
public static class KeyClassifier
{
    /// <summary>Keys that type no character, or a control character: they cross as key down and up.</summary>
    public static bool IsCommandKey(int key) => IsExtendedKey(key) || key is
        0x08 or 0x09 or 0x0D or 0x1B                     // Backspace, Tab, Enter, Esc
        or 0x10 or 0x11 or 0x12 or (>= 0xA0 and <= 0xA5) // Shift, Ctrl, Alt, and their left/right forms
        or 0x13 or 0x14 or 0x2C or 0x90 or 0x91          // Pause, Caps Lock, Print Screen, Num Lock, Scroll Lock
        or 0x5B or 0x5C or 0x5D                          // both Windows keys, the menu key
        or (>= 0x70 and <= 0x87);                        // F1 to F24

    /// <summary>The navigation cluster: Page Up, Page Down, End, Home, the arrows, Insert, Delete.</summary>
    public static bool IsExtendedKey(int key) => key is (>= 0x21 and <= 0x28) or 0x2D or 0x2E;
}
