using System.Runtime.InteropServices;

namespace DesktopGalleonReborn;

/// <summary>
/// The physical state of a key now, whatever window has the focus; left and right Ctrl are told
/// apart.
/// </summary>
public static class Keyboard
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    public static bool IsKeyDown(Keys key) =>
        (GetAsyncKeyState((int)key) & 0x8000) != 0;
}
