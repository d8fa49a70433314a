using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PelbeTec.Client.App.Kiosk;

/// <summary>
/// Kiosk keyboard lock: on Windows a low-level keyboard hook swallows the Windows keys, Alt+Tab,
/// Alt+Esc and Ctrl+Esc. Elsewhere full screen, Topmost and re-activation (App) are the whole lock.
/// </summary>
public sealed class KioskController : IDisposable
{
    const int WH_KEYBOARD_LL = 13, VK_TAB = 0x09, VK_ESCAPE = 0x1B, VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_CONTROL = 0x11;
    const int LLKHF_ALTDOWN = 0x20;

    delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    struct KbdLlHookStruct { public int VkCode, ScanCode, Flags, Time; public IntPtr ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int idHook, HookProc fn, IntPtr hMod, uint threadId);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
    [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string? name);

    HookProc? _proc;
    IntPtr _hook;

    public void Install()
    {
        if (!OperatingSystem.IsWindows() || _hook != IntPtr.Zero) return;
        _proc = OnKey;   // kept in a field so the GC does not collect the callback
        using var module = Process.GetCurrentProcess().MainModule;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
    }

    IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            bool alt = (k.Flags & LLKHF_ALTDOWN) != 0, ctrl = GetAsyncKeyState(VK_CONTROL) < 0;
            if (k.VkCode is VK_LWIN or VK_RWIN || (alt && k.VkCode is VK_TAB or VK_ESCAPE) || (ctrl && k.VkCode == VK_ESCAPE))
                return 1;
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _proc = null;
    }
}
