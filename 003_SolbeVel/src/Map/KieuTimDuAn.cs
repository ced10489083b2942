namespace SolbeVel.Map;

/// <summary>Search in projects: how the search text is read.</summary>
internal enum KieuTimDuAn { ThapPhan, ThapLuc, Chu }

/// <summary>Search in projects: where in each version it looks.</summary>
internal enum NoiTimDuAn { Hexdump, TatCaMap, TheoMau }

/// <summary>Search in projects: which versions of each project.</summary>
internal enum PhamViVersionTim { Original, TatCa, TheoMau }
