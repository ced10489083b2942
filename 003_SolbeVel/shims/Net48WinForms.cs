namespace SolbeVel;

/// <summary>What net48's Windows Forms lacks and the program uses: AddRange with the controls listed.</summary>
internal static class Net48WinForms
{
    internal static void AddRange(this Control.ControlCollection c, params Control[] controls) => c.AddRange(controls);
}
