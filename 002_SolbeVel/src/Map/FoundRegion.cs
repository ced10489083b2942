namespace SolbeVel.Map;

/// <summary>A scored, unlabelled candidate map. <see cref="ToMap"/> maps it onto an
/// <see cref="OlsMap"/> so it can be rendered like any other table.</summary>
public sealed class FoundRegion
{
    public uint Addr;
    public int Len;
    /// <summary>
    /// Presumably the byte order of each element; it is passed through unchanged to the map record.
    /// </summary>
    public bool Be;
    public int Cells;
    public int Changed;
    public double AvgPct;
    public double MaxPct;
    public OlsAxis? X;
    public OlsAxis? Y;
    public double Score;
    public int Elem = 2;
    public int Rows = 1, Cols = 1;
    public string Why = "";

    /// <summary><c>20x40</c>, or the cell count for a 1D table.</summary>
    public string Shape => Rows <= 1 || Cols <= 1 ? Cells + " cells" : Rows + "x" + Cols;

    /// <summary>The map record for this candidate, with a unit factor and no offset.</summary>
    public OlsMap ToMap() => new()
    {
        Name = "candidate 0x" + Addr.ToString("x") + " " + Shape,
        Desc = Why,
        Unit = "unlabelled",
        Addr = Addr,
        EndAddr = (uint)(Addr + Len),
        Rows = Rows, Cols = Cols, Elem = Elem, Be = Be,
        Factor = 1, Offset = 0,
        X = X, Y = Y,
    };
}
