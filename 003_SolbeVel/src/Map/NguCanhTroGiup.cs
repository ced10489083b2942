namespace SolbeVel.Map;

// Small context records passed by reference to the MapEditorForm helpers that use them.

/// <summary>A map and its element count, with a count of cells selected.</summary>
internal struct tw { internal OlsMap m; internal long n; internal int so; }

/// <summary>An image, the bytes expected in it, their span and the axis layout they follow.</summary>
internal struct pl { internal byte[] anh; internal byte[] can; internal long co; internal OlsAxis t; }

/// <summary>Whether only an axis's name and unit are wanted.</summary>
internal struct qm { internal bool chiChu; }

/// <summary>Text-only flag, source bytes and record format version for an axis clipboard part.</summary>
internal struct qn { internal bool chiChu; internal byte[] f; internal uint v; }

/// <summary>A map and the grid showing it.</summary>
internal struct nq { internal OlsMap m; internal DataGridView t; }

/// <summary>The least width a column keeps.</summary>
internal struct ms { internal int min; }
