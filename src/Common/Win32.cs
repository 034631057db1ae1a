/*
 * Declares user32 entry points for registering, posting and sending window messages, with a
 * wrapper that supplies the abort-if-hung flag and drops the per-window result.
 */
using System;
using System.Runtime.InteropServices;




namespace RenvaVex.Common
{
  public static class Win32
  {
    /// <summary>
    /// Passed as the window handle, it addresses every top-level window instead of one.
    /// </summary>
    public static readonly IntPtr HWND_BROADCAST  = (IntPtr)0xFFFF;

    private const uint SMTO_ABORTIFHUNG = 0x0002;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW", SetLastError = true)]
    public static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "PostMessageW", SetLastError = true)]
    public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

    /// <summary>
    /// Sends the message and waits at most timeoutMs for each receiving window. Hung windows are
    /// skipped at once.
    /// </summary>
    public static IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint timeoutMs)
    {
      IntPtr result;
      // The function's own return value is passed back and the per-window result is discarded, so
      // callers learn only whether the send succeeded or timed out, which the API reports as zero.
      return SendMessageTimeout(hWnd, msg, wParam, lParam, SMTO_ABORTIFHUNG, timeoutMs, out result);
    }
  }
}
