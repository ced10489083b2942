using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using SolbeVel.Map;
using Xunit;

namespace MiroviaTune.Tests.DinhNghia;

/// <summary>Chạy công cụ nén của Debian (7z, xz) để dựng đầu vào lúc kiểm.</summary>
static class CongCu
{
    public static byte[] Chay(string lenh, string thamSo, string thuMuc)
    {
        var p = Process.Start(new ProcessStartInfo(lenh, thamSo)
        {
            WorkingDirectory = thuMuc, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        using var ra = new MemoryStream();
        var loi = p.StandardError.ReadToEndAsync();
        p.StandardOutput.BaseStream.CopyTo(ra);
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, lenh + " " + thamSo + ": " + loi.Result);
        return ra.ToArray();
    }

    /// <summary>Mã x86 giả: nhiều lệnh CALL (E8) với độ dời nhỏ để bộ lọc BCJ có việc làm.</summary>
    public static byte[] MaX86()
    {
        var b = new List<byte>();
        for (int i = 0; i < 400; i++)
        {
            b.AddRange(new byte[] { 0x55, 0x89, 0xE5, 0xE8 });
            b.AddRange(BitConverter.GetBytes(0x100 + i * 16));
            b.AddRange(Encoding.ASCII.GetBytes("ret" + (i % 7)));
        }
        return b.ToArray();
    }
}

public class NenTests
{
    // Liệt kê và giải nén mục của tệp 7z (LZMA, LZMA2 + BCJ) do 7z dựng.
    [Fact]
    public void SevenZip_LietKeVaGiaiNen()
    {
        using var tam = new ThuMucTam();
        var chu = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("map table 0123456789\n", 50)));
        var ma = CongCu.MaX86();
        File.WriteAllBytes(tam["a.txt"], chu);
        File.WriteAllBytes(tam["b.bin"], ma);
        CongCu.Chay("7z", "a -t7z -m0=lzma -ms=off lzma.7z a.txt b.bin", tam.DuongDan);
        CongCu.Chay("7z", "a -t7z -m0=BCJ -m1=lzma2 -ms=on bcj.7z a.txt b.bin", tam.DuongDan);

        foreach (var tep in new[] { tam["lzma.7z"], tam["bcj.7z"] })
        {
            Assert.True(SevenZip.Looks(tep));
            var ds = SevenZip.List(tep);
            Assert.Equal(new[] { "a.txt", "b.bin" }, ds.Select(e => e.Name).OrderBy(s => s).ToArray());
            Assert.Equal(ma.Length, ds.Single(e => e.Name == "b.bin").Size);
            Assert.Equal(ma, SevenZip.Extract(tep, "b.bin"));
            Assert.True(SevenZip.TryExtractFirst(tep, n => n.EndsWith(".txt"), out var ten, out var duLieu));
            Assert.Equal("a.txt", ten);
            Assert.Equal(chu, duLieu);
            using var phien = SevenZip.OpenSession(tep);
            Assert.Equal(chu, phien.Read(phien.IndexOf(n => n == "a.txt")));
        }
        Assert.Throws<FileNotFoundException>(() => SevenZip.Extract(tam["bcj.7z"], "c.txt"));
        Assert.False(SevenZip.Looks(tam["a.txt"]));
    }

    // Giải dòng LZMA (.lzma), LZMA2 thô và LZMA2 + BCJ x86 thô do xz dựng.
    [Fact]
    public void Lzma_GiaiLzmaLzma2Bcj()
    {
        using var tam = new ThuMucTam();
        var ma = CongCu.MaX86();
        File.WriteAllBytes(tam["x.bin"], ma);

        var lzma = CongCu.Chay("xz", "--format=lzma --lzma1=preset=6,dict=64KiB -c x.bin", tam.DuongDan);
        long kichCo = BitConverter.ToInt64(lzma, 5);
        Assert.Equal(ma, Lzma.Decode(lzma, 13, lzma.Length - 13, lzma.Take(5).ToArray(), kichCo));

        // dict 64 KiB = 2 << 15: thuộc tính LZMA2 là 8.
        var lzma2 = CongCu.Chay("xz", "--format=raw --lzma2=preset=6,dict=64KiB -c x.bin", tam.DuongDan);
        Assert.Equal(ma, Lzma.DecodeLzma2(lzma2, 0, lzma2.Length, 8, ma.Length));

        var bcj = CongCu.Chay("xz", "--format=raw --x86 --lzma2=preset=6,dict=64KiB -c x.bin", tam.DuongDan);
        var loc = Lzma.DecodeLzma2(bcj, 0, bcj.Length, 8, ma.Length);
        Assert.NotEqual(ma, loc);                  // CALL đã được đổi sang địa chỉ tuyệt đối
        Lzma.BcjX86Decode(loc, 0, loc.Length);
        Assert.Equal(ma, loc);

        // Dòng hỏng: byte đầu của bộ giải mã miền khác 0, byte thuộc tính quá 224, kích thước khai sai.
        var hong = (byte[])lzma.Clone();
        hong[13] = 1;
        Assert.Throws<InvalidDataException>(() => Lzma.Decode(hong, 13, hong.Length - 13, hong.Take(5).ToArray(), kichCo));
        Assert.Throws<InvalidDataException>(() => Lzma.Decode(lzma, 13, lzma.Length - 13, new byte[] { 225, 0, 0, 1, 0 }, kichCo));
        Assert.Throws<InvalidDataException>(() => Lzma.DecodeLzma2(lzma2, 0, lzma2.Length, 8, ma.Length + 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => Lzma.DecodeLzma2(lzma2, 1, lzma2.Length, 8, ma.Length));
    }

    // Mở gói .fl2 (7z): tách đúng một tầng, nhận tệp CAT bên trong; chữ ký không kiểm được vì không có signature.xml.
    [Fact]
    public void Fl2_MoGoiVaTuChoi()
    {
        using var tam = new ThuMucTam();
        File.WriteAllText(tam["scen.fl2"], "H0 MODULE 1\r\nD0 0000 00112233\r\nH9 ABCD\r\n");
        File.WriteAllBytes(tam["nhi.fl2"], new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0, 4, 0xFF, 0 });
        File.WriteAllText(tam["ghi.txt"], "no scenario");
        CongCu.Chay("7z", "a -t7z tot.7z scen.fl2 ghi.txt", tam.DuongDan);
        CongCu.Chay("7z", "a -t7z long.7z nhi.fl2", tam.DuongDan);
        CongCu.Chay("7z", "a -t7z rong.7z ghi.txt", tam.DuongDan);

        var tot = Fl2Package.Open(tam["tot.7z"]);
        Assert.True(tot.Usable, tot.Why);
        Assert.Equal("scen.fl2", tot.InnerName);
        Assert.Equal(File.ReadAllBytes(tam["scen.fl2"]), File.ReadAllBytes(tot.Inner!));
        Assert.Equal("no signature.xml in scenario", tot.Seal);

        // Một .fl2 lồng (không phải tệp CAT) không được tách tiếp; gói không có .fl2 bị từ chối.
        var long2 = Fl2Package.Open(tam["long.7z"]);
        Assert.False(long2.Usable);
        Assert.Contains("is not a scenario blob itself", long2.Why);
        Assert.Contains("no .fl2 member", Fl2Package.Open(tam["rong.7z"]).Why);
        Assert.Equal("does not exist", Fl2Package.Open(tam["khong.7z"]).Why);

        // Gói ký lại bằng chứng chỉ tự làm: digest và chữ ký RSA đều khớp, nhưng chứng chỉ không
        // dẫn tới gốc tin cậy nên không được báo là đã ký.
        var cc = new X509Certificate2(Convert.FromBase64String(ChungChiTuLam), "");
        string Sha1(byte[] b) { using var h = SHA1.Create(); return Convert.ToBase64String(h.ComputeHash(b)); }
        var man = new XElement("Manifest", new XAttribute("Id", "_I_AM_FIAT_A_1"),
            new XElement("Reference", new XAttribute("URI", "scen.fl2"), new XElement("DigestValue", Sha1(File.ReadAllBytes(tam["scen.fl2"])))));
        var si = new XElement("SignedInfo",
            new XElement("CanonicalizationMethod", new XAttribute("Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#")),
            new XElement("Reference", new XAttribute("URI", "_I_AM_FIAT_A_1"),
                new XElement("DigestMethod", new XAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#sha1")),
                new XElement("DigestValue", Sha1(C14n.Bytes(man)))));
        var ky = cc.GetRSAPrivateKey()!.SignData(C14n.Bytes(si), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        new XElement("Signature", si, new XElement("SignatureValue", Convert.ToBase64String(ky)),
            new XElement("KeyInfo", new XElement("X509Data", new XElement("X509Certificate", Convert.ToBase64String(cc.RawData)))),
            new XElement("Object", man)).Save(tam["signature.xml"], SaveOptions.DisableFormatting);
        CongCu.Chay("7z", "a -t7z ky.7z scen.fl2 signature.xml", tam.DuongDan);
        Assert.Equal("digests only (1/1 digests verified); signature not verified (signing certificate CN=Tu Ky does not chain to a trusted root)",
            Fl2Package.Open(tam["ky.7z"]).Seal);
    }

    /// <summary>PKCS#12 (mật khẩu rỗng) của một chứng chỉ RSA tự ký "CN=Tu Ky" kèm khoá riêng.</summary>
    const string ChungChiTuLam = "MIIFuwIBAzCCBYUGCSqGSIb3DQEHAaCCBXYEggVyMIIFbjCCAm0GCSqGSIb3DQEHAaCCAl4EggJaMIICVjCCAlIGCyqGSIb3DQEMCgEDoIICGjCCAhYGCiqGSIb3DQEJFgGgggIGBIICAjCCAf4wggFnoAMCAQICFDULh1EJXzjG1vuEZaCx/OvJ0GbfMA0GCSqGSIb3DQEBCwUAMBAxDjAMBgNVBAMMBVR1IEt5MCAXDTI2MTIxNzE2MDkyMFoYDzIxMjYxMTIzMTYwOTIwWjAQMQ4wDAYDVQQDDAVUdSBLeTCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEAyzvU8GtlIU2pPHjhh0mTUmMl4Ilc2XBoEq9lwtZCzKWsjBfMrAQfE+5fPTJ8PsPieEeDx9u95cCnOWazpcNiS4czcA4srgtrju09gxMO3/pczVu/zEuGmHbDM1F/f8SXZuG6cPr/319LaZNn/vjde2ES1MD0B32f3DkHjDpKaaECAwEAAaNTMFEwHQYDVR0OBBYEFDzcByYanysOnh6VbhlD8uq6oD24MB8GA1UdIwQYMBaAFDzcByYanysOnh6VbhlD8uq6oD24MA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADgYEAf98D0USYRiBrG0s6VVhJSuIpDFsS4/vvOfY0wlMDuHNmYRuEs5aVAhbfceTXkDdmRHyTw1hUJUIlTr2B3H/k7A1KZw4oIw4znRDG3VDCuItwk1OwKEKl5ecHHXKabaZIDSV38mwc+oMWslfe1eqROJjONHNIm0pOPlXNhCmZBqIxJTAjBgkqhkiG9w0BCRUxFgQUo87vhYKXqa8ZSYcO0eBQGWqA900wggL5BgkqhkiG9w0BBwGgggLqBIIC5jCCAuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMwDgQIml8GYOZtH6kCAggABIICgByHvaIQ2wN33KTER9/0Pr+0eN6CRhrC7yhuwtdyUboivHyOzedaRPt/3OtryVIBFrnm1r49A6nf9Ge6Ish/KjyLbQndIovCqKeUVw+Jn0HBnM17wxWC9tMmsSzBfTII1ste3AHwxK9/DZQK5PsLaG64tn77na8reUROugC3jychoN+X4NvGcEdOB4ghnReafSf4z9WPeF5QnK82XgTZGGiCM1OLuNaTA6W09/2NzG7AP4T4ESQ3nOo9JwcQ/YHn7CiARlA9MmPY9iQ5lTCNxxmaPhX3pnZHznzokkGiehEmL2y0PmbY57QldsehK7yEL8rxrz4gO0xXX9JwBzz8ehMY5JNupVQQZOm25OmxvfjUyZ5UGmRo/0DvHXKM+HIGo4gwP/AKuvG2YCtDj2iu/mTJUIcjwcn43nytGc7VwplYQROldT4QwFy7P2m9CtH8gh4LQkjPIV24KkRLH+UB4Cyve2BMN3AG+0+I7ZpCZcyD6KI4nOM3jds8BW2NnnLITbaqTemZadNIBGiwVhYTD2U51ZHlvOMmF0XSLDVlMqdl/NSP9z8bG8gPQ4ImGWsoD1qm6XlbYAzpzOGgks7uynKx81k5HiG/yqhA2fVYQbpRMvxcKlxmXLAw4nZJNcXqR3smXonMVRWIjAmxgSzuOxjEUMNWW4s0m48w0hSqfziMqOqs4xWxoD1aDEWoypi1gwJ10GGilhdBhrtypeE/k6S3GkDglAytnoXpCP2U359bGSWTr0v9lGMVM95OxJrlvYEWLW9DEfX4K91We/78TXRfRMNaLjmIYaJPeQHeECANpRAIktLiyX+rpDd4ii0+r5Czh7OJFzw3oEzNYZC6TCwxJTAjBgkqhkiG9w0BCRUxFgQUo87vhYKXqa8ZSYcO0eBQGWqA900wLTAhMAkGBSsOAwIaBQAEFMa7qPTqWfyr3P5UIkEF1xQkWdobBAglumYfalsQcQ==";
}
