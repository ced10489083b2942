#if !MONO_WINFORMS
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolbeVel;

/// <summary>
/// TextBox.PlaceholderText, which Windows Forms has from .NET Core 3.0 on and net48 lacks (Mono: shims/MonoWinForms.cs): the
/// grey hint of an empty box, set through the edit control's cue banner once the box has a handle.
/// </summary>
internal static class TextBoxGoiY
{
    private const int EM_SETCUEBANNER = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> _goiY = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    private static void Gui(TextBox o, string chu)
    {
        try { SendMessage(o.Handle, EM_SETCUEBANNER, IntPtr.Zero, chu); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { } // no cue banner here (Mono)
    }

    extension(TextBox o)
    {
        internal string PlaceholderText
        {
            get => _goiY.TryGetValue(o, out var s) ? s : "";
            set
            {
                bool moi = !_goiY.TryGetValue(o, out _);
                _goiY.Remove(o);
                _goiY.Add(o, value ?? "");
                if (o.IsHandleCreated) Gui(o, value ?? "");
                else if (moi) o.HandleCreated += (_, _) => Gui(o, o.PlaceholderText);
            }
        }
    }
}
#endif
