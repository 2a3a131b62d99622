/*
 * Connects a WPF window to session notifications and the clipboard. Watch calls the supplied clear
 * action on lock and disconnect events. Copy writes Unicode text, and for secret text it first
 * adds marker formats that keep it out of monitoring, history and cloud upload. A ClipboardLease
 * records each secret copy by clipboard sequence number and tick count, and Expire empties the
 * clipboard through it when it reports being due. Dispose forces a clear, retries briefly, then
 * unhooks and unregisters.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using static System.Environment;
using Seal.Core;

namespace Seal.App;

internal sealed class WindowsSession : IDisposable
{
  private readonly nint handle;
  private readonly HwndSource source;
  private readonly Action clear;

  public WindowsSession(Window window, Action clear)
  {
    this.clear = clear;
    // The window must already have its native handle; otherwise FromHwnd finds no source.
    handle = new WindowInteropHelper(window).Handle;
    source = HwndSource.FromHwnd(handle)!;
    // Registration fails before the hook is added, so a failed constructor leaves nothing
    // attached.
    if (!WTSRegisterSessionNotification(handle, 0)) throw new InvalidOperationException();
    source.AddHook(Watch);
  }

  private nint Watch(nint h, int message, nint param, nint info,
    ref bool handled)
  {
    const int sessionChange = 0x02B1;
    const int locked = 7;
    const int disconnected = 2;
    const int remoteDisconnected = 4;
    // handled is left false and 0 is returned, so other hooks still see the message.
    if (message == sessionChange && (param == locked ||
      param == remoteDisconnected || param == disconnected)) clear();
    return 0;
  }

  [DllImport("user32.dll")]
  private static extern bool OpenClipboard(nint owner);

  [DllImport("user32.dll")]
  private static extern bool EmptyClipboard();

  [DllImport("user32.dll")]
  private static extern bool CloseClipboard();

  [DllImport("user32.dll")]
  private static extern uint GetClipboardSequenceNumber();

  [DllImport("user32.dll")]
  private static extern nint SetClipboardData(uint format, nint memory);

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  private static extern uint RegisterClipboardFormat(string name);

  [DllImport("kernel32.dll")]
  private static extern nint GlobalAlloc(uint flags, nuint size);

  [DllImport("kernel32.dll")]
  private static extern nint GlobalLock(nint handle);

  [DllImport("kernel32.dll")]
  private static extern bool GlobalUnlock(nint handle);

  [DllImport("kernel32.dll")]
  private static extern nint GlobalFree(nint handle);

  [DllImport("wtsapi32.dll")]
  private static extern bool WTSRegisterSessionNotification(nint window,
    uint flags);

  [DllImport("wtsapi32.dll")]
  private static extern bool WTSUnRegisterSessionNotification(nint window);

  private readonly ClipboardLease lease = new ClipboardLease();

  /// <summary>
  /// The clipboard owns the block once SetClipboardData succeeds; until then Put frees it itself.
  /// </summary>
  private static void Put(uint format, string? text)
  {
    const uint moveable = 0x2;
    const uint zero = 0x40;
    if (format == 0) throw new InvalidOperationException();
    // Null text gets a 4-byte zeroed block as marker data. Otherwise it is UTF-16 plus terminator:
    // "abc" gives (3+1)*2 = 8 bytes. The terminator comes from the zero-fill, because only the
    // characters are copied.
    nuint size = text == null ? 4 : checked((nuint)(text.Length + 1) * 2);
    nint value = GlobalAlloc(moveable | zero, size);
    if (value == nint.Zero) throw new OutOfMemoryException();
    try
    {
      nint bytes = GlobalLock(value);
      if (bytes == nint.Zero) throw new InvalidOperationException();
      try
      {
        if (text != null)
        {
          // The temporary char array is wiped after copying, even if the copy throws.
          char[] chars = text.ToCharArray();
          try { Marshal.Copy(chars, 0, bytes, chars.Length); }
          finally { Array.Clear(chars); }
        }
      }
      finally { GlobalUnlock(value); }
      if (SetClipboardData(format, value) == 0)
        throw new InvalidOperationException();
      // Zeroing value hands ownership to the system, so the finally block frees the block only on
      // failure.
      value = 0;
    }
    finally { if (value != 0) GlobalFree(value); }
  }

  public void Copy(string value, bool secret)
  {
    if (!OpenClipboard(handle)) throw new InvalidOperationException();
    try
    {
      // Emptying takes ownership and drops earlier formats; any lease for an earlier secret is
      // cancelled.
      if (!EmptyClipboard()) throw new InvalidOperationException();
      lease.Cancel();
      if (secret)
      {
        Put(RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"),
          null);
        Put(RegisterClipboardFormat("CanIncludeInClipboardHistory"), null);
        Put(RegisterClipboardFormat("CanUploadToCloudClipboard"), null);
      }
      // Format 13 is Unicode text, written after any marker formats.
      Put(13, value);
      if (secret)
        lease.Start(GetClipboardSequenceNumber(), TickCount64);
    }
    finally { CloseClipboard(); }
  }

  public void Expire(bool force = false)
  {
    if (force) lease.RequestClear();
    // Returns without clearing when nothing is due or another process holds the clipboard open; a
    // later call tries again.
    if (!lease.Due(TickCount64) || !OpenClipboard(handle)) return;
    try
    {
      lease.ClearIfDue(TickCount64, GetClipboardSequenceNumber(),
        EmptyClipboard);
    }
    finally { CloseClipboard(); }
  }

  public void Dispose()
  {
    Expire(true);
    // Up to six retries 25 ms apart, about 150 ms in all, wait out a clipboard briefly held
    // elsewhere.
    for (int tries = 0; tries < 6 && lease.Due(TickCount64); tries++)
    { Thread.Sleep(25); Expire(); }
    source.RemoveHook(Watch);
    WTSUnRegisterSessionNotification(handle);
  }
}
