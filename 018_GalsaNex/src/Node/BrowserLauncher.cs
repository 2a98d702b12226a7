using System.Diagnostics;

namespace GalsaNex.Node;

/// <summary>
/// Opens a URL in the desktop session the launcher is running under.
///
/// <para>Returns whether a browser was actually started. When the session has no
/// graphical display (text login, remote shell, service), pretending a browser opened
/// would leave the person without the link - so the caller can print the URL instead.</para>
/// </summary>
public static class BrowserLauncher {
  /// <summary>
  /// Never throws: a rejected scheme, a headless session and a failed start all come back as false.
  /// </summary>
  public static bool TryOpen(string url) {
    try {
      // Only http(s) is ever opened: a scheme such as file:// must not be handed
      // to the OS shell.
      if (!url.StartsWith("https://", StringComparison.Ordinal)
          && !url.StartsWith("http://", StringComparison.Ordinal)) return false;

      // The scheme test above runs first on every platform, so no branch below sees anything but
      // http(s).
      if (OperatingSystem.IsWindows()) {
        // UseShellExecute, because a URL is not an executable for
        // CreateProcess to load; the shell decides which program owns it.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return true;
      }

      if (OperatingSystem.IsMacOS()) {
        // ArgumentList passes the URL as one argument, so characters such as spaces or & are not
        // split or read by a shell.
        Process.Start(new ProcessStartInfo("open") { ArgumentList = { url } });
        return true;
      }

      // Linux and everything else. Only when a display is actually present:
      // a headless box would fail silently, which is exactly the worse outcome.
      if (Environment.GetEnvironmentVariable("SSH_CONNECTION") != null) return false;

      // Either variable being set counts as a display, even when empty; its value is not examined.
      bool hasDisplay = Environment.GetEnvironmentVariable("DISPLAY") != null
                     || Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") != null;
      if (!hasDisplay) return false;

      // xdg-open rather than guessing a browser binary: it respects the desktop's
      // configured default, which is what the person expects to land in.
      Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { url } });
      return true;
    } catch (Exception) {
      // No opener on this system, or it refused to start.
      return false;
    }
  }
}
