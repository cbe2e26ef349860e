using System.Runtime.InteropServices;

namespace SoldaLin.Services;

/// <summary>
/// Types each card read into the window that has the focus, as a keyboard would: one Unicode key
/// press per character, then Enter. Typing needs Windows' input API; elsewhere cards are not
/// typed.
/// </summary>
public sealed class KeystrokeInjector : IDisposable
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const ushort VirtualKeyReturn = 0x0D;
    private readonly ReaderBackend backend;

    public KeystrokeInjector(ReaderBackend backend)
    {
        this.backend = backend;
        backend.CardRead += TypeCard;
    }

    private void TypeCard(string card)
    {
        if (!OperatingSystem.IsWindows())
            return;

        var inputs = new List<INPUT>();
        foreach (var character in card)
        {
            inputs.Add(Key(0, character, KeyEventUnicode));
            inputs.Add(Key(0, character, KeyEventUnicode | KeyEventKeyUp));
        }
        inputs.Add(Key(VirtualKeyReturn, 0, 0));
        inputs.Add(Key(VirtualKeyReturn, 0, KeyEventKeyUp));

        var sent = SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<INPUT>());
        if (sent < inputs.Count)
            backend.EmitLog($"Falha ao digitar o cartão: {sent} de {inputs.Count} teclas enviadas.");
    }

    private static INPUT Key(ushort virtualKey, ushort scan, uint flags) =>
        new() { type = InputKeyboard, ki = new KEYBDINPUT { wVk = virtualKey, wScan = scan, dwFlags = flags } };

    public void Dispose()
    {
        backend.CardRead -= TypeCard;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// The native INPUT holds a union whose largest member is the 8 bytes longer MOUSEINPUT; the
    /// padding keeps the size SendInput expects (40 bytes on 64-bit, 28 on 32-bit).
    /// </summary>
    private struct INPUT
    {
        public uint type;
        public KEYBDINPUT ki;
        public uint padding1;
        public uint padding2;
    }
}
