using System.Drawing;
using System.Windows.Forms;

namespace DesktopGalleonReborn.Core;

/// <summary>
/// Shared access to the executable's embedded Win32 icon.
/// </summary>
public static class AppIcon
{
    /// <summary>
    /// A new Icon is returned on every call, so the caller is responsible for disposing it.
    /// </summary>
    public static Icon Load() => Icon.ExtractAssociatedIcon(Application.ExecutablePath);
}
