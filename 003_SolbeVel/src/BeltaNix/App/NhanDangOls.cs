using SolbeVel.Map;

namespace BeltaNix.App;

/// <summary>The engine and ECU software fields of an .ols project, read from its header cells.</summary>
internal static class NhanDangOls
{
    internal static (string Engine1, string Engine2, (bool CoGiaTri, string GiaTri) PhanMem) Doc(string duongDan)
    {
        var tt = Ols.Load(duongDan).ThuocTinh ?? new OlsThuocTinh();
        return (tt.EngineProducer, tt.EngineName, (!string.IsNullOrWhiteSpace(tt.EcuSoftwareVersion), tt.EcuSoftwareVersion));
    }
}
