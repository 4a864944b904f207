using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using BarcodeReader.Application.Ports;
using BarcodeReader.Core;

namespace BarcodeReader.UI.Input;

/// <summary>
/// AutoType on Windows: lists visible titled top-level windows and types into one of them by
/// bringing it to the front and sending Unicode key input with SendInput.
/// </summary>
public sealed class Win32KeyboardInjector : IKeyboardInjector
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const ushort VirtualKeyTab = 0x09;
    private const ushort VirtualKeyReturn = 0x0D;
    private const uint WindowOwner = 4;
    private const int ShowRestore = 9;

    public IReadOnlyList<RunningAppInfo> GetRunningApplications() =>
        EnumerateWindows().Select(w => new RunningAppInfo(w.ProcessName, w.Title)).ToList();

    public async Task<AutoTypeDeliveryResult> TypeIntoAsync(
        string processName,
        string? windowTitleHint,
        string text,
        AutoTypeTrailingKey trailingKey,
        CancellationToken cancellationToken = default)
    {
        var candidates = EnumerateWindows()
            .Where(w => string.Equals(w.ProcessName, processName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (candidates.Count == 0)
            return AutoTypeDeliveryResult.Failed($"'{processName}' is not running or has no open window.");

        // The title hint picks among several windows of the process; without a match the first is used.
        var target = candidates.FirstOrDefault(w => windowTitleHint is not null &&
            w.Title.Contains(windowTitleHint, StringComparison.OrdinalIgnoreCase)) ?? candidates[0];

        if (IsIconic(target.Handle))
            ShowWindow(target.Handle, ShowRestore);
        SetForegroundWindow(target.Handle);
        // Give the window a moment to take the focus before the keys arrive.
        await Task.Delay(100, cancellationToken);
        if (GetForegroundWindow() != target.Handle)
            return AutoTypeDeliveryResult.Failed($"The window '{target.Title}' could not be brought to the front.");

        var inputs = new List<Input>();
        foreach (var character in text)
        {
            inputs.Add(Key(0, character, KeyEventUnicode));
            inputs.Add(Key(0, character, KeyEventUnicode | KeyEventKeyUp));
        }
        ushort? trailing = trailingKey switch
        {
            AutoTypeTrailingKey.Enter => VirtualKeyReturn,
            AutoTypeTrailingKey.Tab => VirtualKeyTab,
            _ => null,
        };
        if (trailing is { } virtualKey)
        {
            inputs.Add(Key(virtualKey, '\0', 0));
            inputs.Add(Key(virtualKey, '\0', KeyEventKeyUp));
        }

        var sent = SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Input>());
        return sent == inputs.Count
            ? AutoTypeDeliveryResult.Ok()
            : AutoTypeDeliveryResult.Failed($"Input was blocked: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
    }

    private static Input Key(ushort virtualKey, char character, uint flags) => new()
    {
        Type = InputKeyboard,
        Union = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = character, Flags = flags } },
    };

    /// <summary>
    /// Visible, titled, unowned top-level windows of other processes than this one.
    /// </summary>
    private static List<TargetWindow> EnumerateWindows()
    {
        var ownProcessId = Environment.ProcessId;
        var windows = new List<TargetWindow>();
        EnumWindows((handle, _) =>
        {
            var length = GetWindowTextLength(handle);
            if (!IsWindowVisible(handle) || length == 0 || GetWindow(handle, WindowOwner) != IntPtr.Zero)
                return true;
            GetWindowThreadProcessId(handle, out var processId);
            if (processId == ownProcessId)
                return true;
            var title = new StringBuilder(length + 1);
            GetWindowText(handle, title, title.Capacity);
            try
            {
                using var process = Process.GetProcessById((int)processId);
                windows.Add(new TargetWindow(handle, process.ProcessName, title.ToString()));
            }
            catch (ArgumentException)
            {
                // The process ended while the windows were listed.
            }
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    private sealed record TargetWindow(IntPtr Handle, string ProcessName, string Title);

    private delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    /// <summary>Sized by its largest member, MOUSEINPUT, as the Win32 INPUT union is.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr handle, uint command);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr handle, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
