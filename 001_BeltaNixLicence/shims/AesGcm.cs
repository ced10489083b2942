// Stands in for System.Security.Cryptography.AesGcm, which net48 lacks; BouncyCastle's GCM does
// the work. A tag that does not match throws CryptographicException, as AesGcm does.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _khoa;
    private readonly int _coTag;

    public AesGcm(byte[] khoa, int coTag)
    {
        // GCM takes only an AES key of 128, 192 or 256 bits; the tag is limited to 12 to 16 bytes.
        if (khoa.Length is not (16 or 24 or 32)) throw new CryptographicException("AES key must be 16, 24 or 32 bytes.");
        if (coTag < 12 || coTag > 16) throw new ArgumentOutOfRangeException(nameof(coTag));
        // The key is copied, so later changes to the caller's array do not reach this object, and
        // Dispose clears only the copy.
        _khoa = (byte[])khoa.Clone();
        _coTag = coTag;
    }

    public void Encrypt(ReadOnlySpan<byte> vector, ReadOnlySpan<byte> ro, Span<byte> baMat, Span<byte> tag,
        ReadOnlySpan<byte> kemTheo = default)
    {
        // Ciphertext is exactly as long as the plaintext and the tag exactly _coTag bytes. For
        // example, 10 plaintext bytes with a 16-byte tag give 26 output bytes.
        if (baMat.Length != ro.Length || tag.Length != _coTag) throw new ArgumentException("Output sizes do not match.");
        var g = Tao(true, vector, kemTheo);
        // When encrypting, GetOutputSize is plaintext length plus tag length, so ra holds the
        // ciphertext followed by the tag.
        var ra = new byte[g.GetOutputSize(ro.Length)];
        var n = g.ProcessBytes(ro.ToArray(), 0, ro.Length, ra, 0);
        g.DoFinal(ra, n);
        ra.AsSpan(0, ro.Length).CopyTo(baMat);
        ra.AsSpan(ro.Length, _coTag).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> vector, ReadOnlySpan<byte> baMat, ReadOnlySpan<byte> tag, Span<byte> ro,
        ReadOnlySpan<byte> kemTheo = default)
    {
        if (ro.Length != baMat.Length || tag.Length != _coTag) throw new ArgumentException("Output sizes do not match.");
        var g = Tao(false, vector, kemTheo);
        // BouncyCastle decrypts ciphertext and tag as one input with the tag last, so the order of
        // these two copies matters.
        var vao = new byte[baMat.Length + tag.Length];
        baMat.CopyTo(vao);
        tag.CopyTo(vao.AsSpan(baMat.Length));
        var ra = new byte[g.GetOutputSize(vao.Length)];
        try
        {
            var n = g.ProcessBytes(vao, 0, vao.Length, ra, 0);
            // DoFinal checks the tag and throws on a mismatch before any plaintext reaches ro.
            g.DoFinal(ra, n);
        }
        catch (InvalidCipherTextException ex)
        {
            // After a failed tag the caller's buffer is left zeroed.
            ro.Clear();
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex);
        }
        ra.AsSpan(0, baMat.Length).CopyTo(ro);
    }

    private GcmBlockCipher Tao(bool ma, ReadOnlySpan<byte> vector, ReadOnlySpan<byte> kemTheo)
    {
        if (vector.Length != 12) throw new ArgumentException("The nonce must be 12 bytes.");
        var g = new GcmBlockCipher(new AesEngine());
        // The MAC size is given in bits: a 16-byte tag is 128. An empty kemTheo means no
        // associated data.
        g.Init(ma, new AeadParameters(new KeyParameter(_khoa), _coTag * 8, vector.ToArray(), kemTheo.ToArray()));
        return g;
    }

    /// <summary>
    /// After Dispose the key copy is overwritten, and the object must not be used again.
    /// </summary>
    public void Dispose() => Array.Clear(_khoa, 0, _khoa.Length);
}
