/*
 * Keeps one email and password per account server in a current-user file sealed with Windows
 * DPAPI. The constructor hashes the server's authority into a value used both as DPAPI entropy and
 * as the file name, so each server gets its own file and a file sealed for another server fails to
 * unseal. Luu serializes to JSON, seals it, writes a temp file and moves it over the target. Doc
 * reverses this and returns null on any failure, and plaintext buffers are zeroed afterward.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BeltaNix.App;

/// Current-user encrypted account storage with atomic replacement and clean deletion.
internal sealed class NhoDangNhap {
	const int CRYPTPROTECT_UI_FORBIDDEN = 1;
	readonly byte[] _entropy;
	internal string Tep { get; }
	internal NhoDangNhap(Uri server, string directory = null) {
		if (!GiayPhepApp.LaGocAnToan(server)) throw new ArgumentException("Unsafe account server.");
		// Lowercasing makes case variants of the same scheme, host and port share one file and one
		// entropy value.
		string scope = "MIROVIA Tune login v1|" + server.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
		_entropy = SHA256.HashData(Encoding.UTF8.GetBytes(scope));
		directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIROVIA Tune", "account");
		Tep = Path.Combine(directory, Convert.ToHexString(_entropy) + ".dat");
	}
	internal DuLieu Doc() {
		byte[] plaintext = null;
		try {
			// A file over 16 KiB is treated as absent rather than read.
			if (!File.Exists(Tep) || new FileInfo(Tep).Length > 16 * 1024) return null;
			plaintext = BaoVe(File.ReadAllBytes(Tep), false);
			var saved = JsonSerializer.Deserialize<DuLieu>(plaintext);
			// A record with a blank email or empty password counts as no saved login.
			return saved != null && !string.IsNullOrWhiteSpace(saved.Email) && !string.IsNullOrEmpty(saved.MatKhau) ? saved : null;
		} catch {
			return null;
		} finally {
			if (plaintext != null) CryptographicOperations.ZeroMemory(plaintext);
		}
	}
	internal bool Luu(string email, string password) {
		byte[] plaintext = null;
		// The random temp name beside the target keeps the move on the same volume, so a failed
		// write never leaves a partial Tep.
		string temp = Tep + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) return false;
			plaintext = JsonSerializer.SerializeToUtf8Bytes(new DuLieu(email, password));
			byte[] sealedData = BaoVe(plaintext, true);
			Directory.CreateDirectory(Path.GetDirectoryName(Tep));
			File.WriteAllBytes(temp, sealedData);
			// Overwriting in one move swaps the old record for the new one without a window where
			// neither exists.
			File.Move(temp, Tep, true);
			return true;
		} catch {
			return false;
		} finally {
			if (plaintext != null) CryptographicOperations.ZeroMemory(plaintext);
			// This removes a leftover temp after a failed write or move; after a successful move
			// the temp is already gone.
			try { if (File.Exists(temp)) File.Delete(temp); } catch { }
		}
	}
	internal bool Xoa() { try { File.Delete(Tep); return true; } catch { return false; } }
	byte[] BaoVe(byte[] bytes, bool encrypt) {
		var input = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
		var entropy = new Blob { Size = _entropy.Length, Data = Marshal.AllocHGlobal(_entropy.Length) };
		var output = new Blob();
		try {
			Marshal.Copy(bytes, 0, input.Data, bytes.Length);
			Marshal.Copy(_entropy, 0, entropy.Data, _entropy.Length);
			// With UI forbidden, DPAPI fails instead of prompting, which surfaces as the exception
			// below.
			if (!(encrypt ? CryptProtectData(ref input, null, ref entropy, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, out output)
				: CryptUnprotectData(ref input, 0, ref entropy, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, out output)))
				throw new CryptographicException("Windows account protection failed.");
			var result = new byte[output.Size];
			Marshal.Copy(output.Data, result, 0, result.Length);
			return result;
		} finally {
			for (int i = 0; i < input.Size; i++) Marshal.WriteByte(input.Data, i, 0);
			Marshal.FreeHGlobal(input.Data);
			Marshal.FreeHGlobal(entropy.Data);
			// DPAPI allocates output, so it is released with LocalFree after zeroing, since
			// unsealed output is plaintext.
			if (output.Data != 0) {
				for (int i = 0; i < output.Size; i++) Marshal.WriteByte(output.Data, i, 0);
				LocalFree(output.Data);
			}
		}
	}
	internal sealed record DuLieu(string Email, string MatKhau);
	[StructLayout(LayoutKind.Sequential)] struct Blob { internal int Size; internal nint Data; }
	[DllImport("crypt32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool CryptProtectData(ref Blob input, string description, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob output);
	[DllImport("crypt32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool CryptUnprotectData(ref Blob input, nint description, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob output);
	[DllImport("kernel32.dll")] static extern nint LocalFree(nint memory);
}
