namespace SolbeVel.Checksum
{
    /// <summary>Checksum profile for known ECU families.</summary>
    public enum ChecksumProfile
    {
        /// <summary>
        /// Values are explicit, so an int stored for a profile keeps its meaning if members are
        /// reordered. A zero-initialized field reads as None.
        /// </summary>
        None = 0,
        Sid = 1,
        Edc7 = 2,
        Edc17 = 3,
        PaccarMx13 = 4,
        OtherPaccar = 5
    }
}
