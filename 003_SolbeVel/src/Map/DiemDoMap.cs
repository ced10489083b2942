using static SolbeVel.Map.MapEditorForm;

namespace SolbeVel.Map
{
    /// <summary>Probe points saved next to the definitions — kept apart from
    /// MapDefinition on purpose: points are a measurement workflow, not a map
    /// definition (no block types, no dims, no head owned).</summary>
    internal sealed class DiemDoMap
    {
        internal bool Hien;
        /// <summary>
        /// Set means the Y column is kept from doubling on 16-bit map copies.
        /// </summary>
        internal bool DoiCot12;   // keep Y on 16-bit map copies from doubling
        internal bool LocGanNhat; // show the nearest displayed point only
        internal List<DiemDo>? Diem;
        internal string DuongDan = "";
    }

}
