/*
 * Opens a scenario package by probing its top-level .fl2 members in entry order, writing the first
 * one CatFls.Looks accepts into a shared temp directory, and checking that package's
 * signature.xml. Open memoizes each result per file identity, while OpenOnce runs the probe
 * through ExtractEntry and VerifySignatures and turns each outcome into a text reason.
 * ExtractEntry, PruneTempDir and the exit hook share Lock and the Live set, so files this process
 * has handed out survive both the periodic sweep and concurrent openings until exit. C14n supplies
 * the canonical bytes that CryptoCore hashes and checks against the embedded certificate's RSA
 * key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SolbeVel.Map
{
  /// <summary>
  /// Opens a scenario package (<c>.fl2</c>, a 7-Zip container): picks the
  /// .fl2 member that holds the scenario, extracts it into a bounded,
  /// self-pruning temp directory and checks the shipped signature.xml
  /// against the package's members. Exactly one level is unwrapped.
  /// </summary>
  public static class Fl2Package
  {
    /// <summary>How many top-level .fl2 members are probed at most.</summary>
    private const int kMaxCandidates = 16;

    /// <summary>Cap on signature.xml's size.</summary>
    private const long kMaxSealBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Beyond this many collected file references VerifySignatures gives up without hashing any
    /// member.
    /// </summary>
    private const int kMaxSealReferences = 1024;
    /// <summary>
    /// Per-member size cap: larger .fl2 candidates are skipped unread, and larger signed members
    /// count as absent in the digest walk.
    /// </summary>
    private const long kMaxInner = 64L * 1024 * 1024;

    /// <summary>One lock for the memo, the live set and the prune clock.
    /// Openings are memoized by full path + length + last-write ticks, so an
    /// in-place content change is opened afresh.</summary>
    private static readonly object Lock = new object();
    /// <summary>
    /// Values are whole Fl2Info results, failures included, so a package that failed once is not
    /// probed again until its length or write time changes.
    /// </summary>
    private static readonly Dictionary<string, Fl2Info> Memo =
      new Dictionary<string, Fl2Info>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Never throws: every failure comes back as an Fl2Info whose Why holds the reason.
    /// </summary>
    public static Fl2Info Open(string path)
    {
      string key;
      try
      {
        var fi = new FileInfo(path);
        // Example key: "C:\maps\a.fl2\n1048576\n638..." mixes path, byte length and write ticks,
        // so touching or rewriting the file yields a new key.
        key = fi.FullName + "\n" + fi.Length + "\n" + fi.LastWriteTimeUtc.Ticks;
      }
      catch
      {
        // Reading Length throws for a missing file, and a malformed path throws as well; both end
        // up here.
        return new Fl2Info { Package = path, Why = "does not exist" };
      }
      lock (Lock)
      {
        // A memo entry is reused only while its extracted file still exists, since the prune or
        // another process may have removed it.
        if (Memo.TryGetValue(key, out var memo) &&
            (memo.Inner == null || File.Exists(memo.Inner)))
        { return memo; }
      }
      // OpenOnce runs outside the lock, so two callers with the same key may both probe; the later
      // result replaces the earlier one in Memo.
      var info = OpenOnce(path);
      lock (Lock) { Memo[key] = info; }
      return info;
    }

    /// <summary>
    /// Fills in either InnerIsCat with Seal or a Why; any exception becomes a Why of the form
    /// "TypeName: message".
    /// </summary>
    private static Fl2Info OpenOnce(string path)
    {
      var info = new Fl2Info { Package = path };
      try
      {
        // Sweeps before extracting, so the new file is not counted against the budget of this
        // pass.
        PruneTempDir();
        using var session = SevenZip.OpenSession(path);
        // Holds entry indices rather than names, so later reads address the exact entry even when
        // names repeat.
        var names = new List<int>();
        for (int i = 0; i < session.Entries.Count; i++)
        {
          var e = session.Entries[i];
          if (!e.IsDir && e.Name != null &&
              e.Name.EndsWith(".fl2", StringComparison.OrdinalIgnoreCase))
          { names.Add(i); }
        }
        if (names.Count == 0)
        {
          info.Why = "package contains no .fl2 member (real layout or a double-nested package)";
          return info;
        }

        // Tallies of why candidates were rejected; they pick the reason reported when no candidate
        // is accepted.
        int empty = 0, readFailed = 0, oversize = 0;
        long biggest = 0;
        string readError = null;
        byte[] verdict = null;
        var skipped = new List<string>();
        // Only the first kMaxCandidates matching entries are examined, in archive order; the first
        // acceptable one ends the loop.
        for (int c = 0; c < names.Count && c < kMaxCandidates; c++)
        {
          int ix = names[c];
          string candName = session.Entries[ix].Name;
          // Size is checked from the entry header before decompressing, so an oversize member
          // costs no memory or disk.
          if (session.Entries[ix].Size > kMaxInner)
          { oversize++; biggest = Math.Max(biggest, session.Entries[ix].Size);
            skipped.Add(candName); continue; }
          byte[] blob;
          try { blob = session.Read(ix); }
          catch (Exception ex)
          { readFailed++; if (readError == null) { readError = ex.Message; }
            skipped.Add(candName); continue; }
          // Null or zero-length content is rejected before anything is written to disk.
          if (blob == null || blob.Length == 0) { empty++; skipped.Add(candName); continue; }

          // Extraction happens before the CatFls check because the check reads the file at the
          // returned path.
          string outer = ExtractEntry(path, candName, blob);
          if (!CatFls.Looks(outer))
          {
            // A member that is not a scenario blob itself: kept as evidence,
            // never taken for the scenario.
            if (info.Inner == null) { info.Inner = outer; info.InnerName = candName; }
            skipped.Add(candName);
            continue;
          }

          // The accepted candidate replaces any earlier non-scenario evidence, and its in-memory
          // bytes are kept for the self-digest in VerifySignatures.
          info.Inner = outer;
          info.InnerName = candName;
          info.InnerIsCat = true;
          verdict = blob;
          // Extra is set only when several candidates exist, naming the member read and any
          // skipped before it; members after it are never looked at.
          if (names.Count > 1)
          {
            info.Extra = "top-level holds " + names.Count + " .fl2 members; " +
              "read \"" + candName + "\"" + (skipped.Count > 0
                ? ", skipped: " + string.Join(", ", skipped) : "") + ".";
          }
          break;
        }

        // Reasons follow a fixed precedence; for example 2 empty and 1 read failure give the
        // decompression message, because the empty branch needs zero read failures.
        if (!info.InnerIsCat)
        {
          if (info.Inner != null) { info.Why = "\"" + info.InnerName + "\" is not a scenario blob itself — unwrapping stays at exactly one level"; }
          else if (empty > 0 && readFailed == 0) { info.Why = empty == 1 ? "its entry is empty" : "all " + empty + " .fl2 candidates decompress to nothing"; }
          else if (oversize > 0) { info.Why = "entries up to " + biggest + " B exceed the " + (kMaxInner / (1024 * 1024)) + " MiB extraction cap (Must-1: no GetTempPath amplification)"; }
          else if (readFailed > 0) { info.Why = "no .fl2 candidate could be decompressed (" + readError + ")"; }
          else { info.Why = "none of the .fl2 members holds an open 7-Zip stream"; }
          // The probe limit is appended to whichever reason was chosen, as members past it were
          // never examined.
          if (names.Count > kMaxCandidates)
          {
            info.Why = (info.Why ?? "") + " (searched " + names.Count + " .fl2 members; " +
                       "probe limit is " + kMaxCandidates + ")";
          }
          return info;
        }

        // Seal is only computed once a scenario member has been accepted.
        info.Seal = VerifySignatures(session, info.InnerName, verdict);
        return info;
      }
      catch (Exception ex)
      {
        // Also catches failures opening the 7-Zip session itself.
        info.Why = ex.GetType().Name + ": " + ex.Message;
        return info;
      }
    }

    /// <summary>
    /// The directory every extracted member is written to.
    /// </summary>
    public static string TempDir
    {
      // Recomputed on each access from the current temp path; the fixed subfolder name is shared
      // by every process using this class.
      get { return Path.Combine(Path.GetTempPath(), "DieselCarGame.V18"); }
    }

    /// <summary>Entries this process has handed back as paths: the prune
    /// below never deletes a file it vended, whatever its age.</summary>
    private static readonly HashSet<string> Live =
      new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set under Lock before the handler is attached, so the hook is tried only once even if
    /// attaching throws.
    /// </summary>
    private static bool _exitHooked;

    /// <summary>Age and size sweep over TempDir, run at most every
    /// kPruneEvery; it skips entries this process is still using.</summary>
    private static DateTime _lastPrune = DateTime.MinValue;
    /// <summary>
    /// The sweep is rate-limited to one pass per interval across all callers in this process.
    /// </summary>
    private static readonly TimeSpan kPruneEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan kMaxAge = TimeSpan.FromHours(12);
    /// <summary>
    /// Total size of non-live .fl2 files the sweep tries to stay within after removing aged ones.
    /// </summary>
    private const long kBudget = 256L * 1024 * 1024;

    /// <summary>
    /// Returns the on-disk path for a member's bytes; the name carries a content hash, so equal
    /// content maps to the same path.
    /// </summary>
    private static string ExtractEntry(string archivePath, string name, byte[] data)
    {
      Directory.CreateDirectory(TempDir);
      HookExit();
      // The first 8 bytes of the SHA-256 digest, giving 16 lowercase hex characters.
      var hashPrefix = Convert.ToHexString(SHA256.HashData(data), 0, 8).ToLowerInvariant();
      // Example: package "Alpine Run.fl2" with member "x/scene.fl2" becomes
      // "Alpine_Run__scene__<16 hex>.fl2".
      var file = Safe(Path.GetFileNameWithoutExtension(archivePath)) + "__" +
                 Safe(Path.GetFileNameWithoutExtension(Path.GetFileName(name))) + "__" +
                 hashPrefix + ".fl2";
      string outPath = Path.Combine(TempDir, file);
      // Register BEFORE the equal-size shortcut: a file adopted here must not
      // be pruned while in use.
      lock (Lock) { Live.Add(outPath); }
      try
      {
        // Content-keyed member files: an existing file of the same length is
        // adopted as is.
        var cached = new FileInfo(outPath);
        // Only the length is compared; since the name already encodes the hash, a same-length file
        // is taken as the same content.
        if (cached.Exists && cached.Length == data.Length) { return outPath; }
      }
      catch { /* stat failed: just decompress */ }
      // A per-process, per-call unique temp name keeps concurrent writers from sharing a partial
      // file.
      string tmp = outPath + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N") + ".part";
      try
      {
        File.WriteAllBytes(tmp, data);
        try
        {
          // The move without overwrite publishes the complete file in one step, so readers never
          // see a half-written outPath.
          File.Move(tmp, outPath, false);
        }
        catch (IOException)
        {
          // A move that fails with IOException, as when another writer has already placed the
          // file, drops the temp copy and still returns outPath.
          try { File.Delete(tmp); } catch { }
        }
      }
      catch
      {
        // A partial write must not survive as a content-keyed shortcut input.
        try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
        // Rethrows to OpenOnce, whose catch turns the failure into a Why.
        throw;
      }
      return outPath;
    }

    /// <summary>A path-unsafe or overly long member name never reaches the disk.</summary>
    private static string Safe(string s)
    {
      // Null or empty input maps to "x" so the name parts stay non-empty.
      if (string.IsNullOrEmpty(s)) { return "x"; }
      var sb = new StringBuilder(s.Length);
      foreach (var c in s)
      { sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_'); }
      var r = sb.ToString();
      // Characters other than letters, digits, '-', '_' and '.' have already become '_'; here the
      // result is cut to 48 characters.
      return r.Length <= 48 ? r : r.Substring(0, 48);
    }

    /// <summary>Registers once the delete-on-exit hook for the vended files.</summary>
    private static void HookExit()
    {
      // The flag check and set share one lock, so concurrent first extractions attach at most one
      // handler.
      lock (Lock) { if (_exitHooked) { return; } _exitHooked = true; }
      try
      {
        // The handler snapshots Live under Lock and then deletes each vended path, swallowing
        // every failure.
        AppDomain.CurrentDomain.ProcessExit += (s, e) =>
        {
          string[] live;
          lock (Lock) { live = new string[Live.Count]; Live.CopyTo(live); }
          foreach (var f in live)
          { try { File.Delete(f); } catch { } }
        };
      }
      catch { }
    }

    /// <summary>
    /// Runs in two phases: age-based deletion first, then oldest-first deletion until the remaining
    /// total fits kBudget.
    /// </summary>
    private static void PruneTempDir()
    {
      lock (Lock)
      {
        // The timestamp is updated before the sweep runs, so a failed or slow sweep still blocks
        // others for kPruneEvery.
        if (DateTime.UtcNow - _lastPrune < kPruneEvery) { return; }
        _lastPrune = DateTime.UtcNow;
      }
      try
      {
        var dir = new DirectoryInfo(TempDir);
        if (!dir.Exists) { return; }
        // Only top-level files ending in .fl2 are considered; subdirectories are left alone.
        var files = dir.GetFiles("*.fl2", SearchOption.TopDirectoryOnly);
        var keep = new List<FileInfo>();
        long total = 0;
        var now = DateTime.UtcNow;
        foreach (var f in files)
        {
          // Live files are neither deleted nor counted toward the total.
          lock (Lock) { if (Live.Contains(f.FullName)) { continue; } }
          // Age is judged by last-write time; for example, a file written 13 hours ago is removed
          // regardless of the budget.
          if (now - f.LastWriteTimeUtc > kMaxAge)
          {
            try { f.Delete(); } catch { }
            continue;
          }
          keep.Add(f);
          total += f.Length;
        }
        // Example: 300 MiB of young files against a 256 MiB budget leads to deleting the oldest
        // until at most 256 MiB remain.
        if (total <= kBudget) { return; }
        // Oldest first by last-write time, so recently extracted members survive longest.
        keep.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
        foreach (var f in keep)
        {
          if (total <= kBudget) { break; }
          long len = f.Length;
          // A failed delete leaves total unchanged, so the loop goes on to the next file.
          try { f.Delete(); total -= len; } catch { }
        }
      }
      catch { }
    }

    /// <summary>
    /// Checks the scenario's signature.xml: every file Reference is digested
    /// against the member it names (SHA-1, Base64), the outer .fl2 member
    /// must be among them, and the XML signature itself is then checked by
    /// <see cref="CryptoCore"/>. Returns a text verdict.
    /// </summary>
    private static string VerifySignatures(SevenZip.Session session,
                                            string outerName, byte[] outerBytes)
    {
      try
      {
        // Takes the first entry whose name ends with signature.xml, at any folder depth.
        int vi = session.IndexOf(n => n.EndsWith("signature.xml",
                                                 StringComparison.OrdinalIgnoreCase));
        if (vi < 0) { return "no signature.xml in scenario"; }
        XDocument doc;
        // DOCTYPE is refused and no external resource is resolved.
        try
        {
          // Prohibiting DTDs makes a document with a DOCTYPE fail in the reader, and that failure
          // is reported as unreadable XML.
          var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
          using (var ms = new MemoryStream(session.Read(vi)))
          using (var reader = XmlReader.Create(ms, settings))
          { doc = XDocument.Load(reader, LoadOptions.PreserveWhitespace); }
        }
        catch (Exception ex) { return "unreadable XML: " + ex.Message + " (signature not checked)"; }

        // 1) Reference walk over the file references.
        var refs = new List<(string uri, string digest)>();
        // Walks the whole document, SignedInfo included, so Reference elements at any depth count.
        foreach (var el in doc.Descendants())
        {
          if (el.Name.LocalName != "Reference") { continue; }
          var uri = (string)el.Attribute("URI");
          // References without a URI or carrying this prefix are left out here; CryptoCore checks
          // the prefixed ones.
          if (uri == null || uri.StartsWith("_I_AM_FIAT_A_", StringComparison.Ordinal))
          { continue; }                                   // checked by CryptoCore
          string dv = null;
          // Takes the first DigestValue anywhere under the Reference; a Reference without one is
          // dropped silently.
          foreach (var d in el.Descendants())
          { if (d.Name.LocalName == "DigestValue") { dv = d.Value.Trim(); break; } }
          if (dv != null) { refs.Add((uri, dv)); }
        }
        // Fails when every Reference was filtered out or lacked a digest.
        if (refs.Count == 0) { return "signature has no verifiable Reference"; }
        // The limit is applied after collecting but before any member is decompressed or hashed.
        if (refs.Count > kMaxSealReferences)
        {
          return "signature has " + refs.Count + " references, more than the probe limit";
        }

        // URIs are compared with member names after normalizing backslashes
        // and case on both sides.
        var outerU = outerName.Replace('\\', '/');
        bool seenSelf = false, selfOk = false;
        int matched = 0, mismatched = 0, missing = 0;
        // Each distinct member is decompressed once; its digest serves every
        // reference to it.
        var shaCache = new Dictionary<int, string>();
        // Each reference ends up counted as matched, mismatched or missing, which drives the
        // verdict order below.
        foreach (var (u, dv) in refs)
        {
          string u0 = u.Replace('\\', '/');
          bool isSelf = string.Equals(u0, outerU, StringComparison.OrdinalIgnoreCase);
          string actual;
          if (isSelf)
          {
            // The self digest uses the bytes already read in OpenOnce, so the outer member is not
            // decompressed a second time.
            actual = Convert.ToBase64String(SHA1.HashData(outerBytes));
          }
          else
          {
            int ix = session.IndexOf(n => string.Equals(
              n.Replace('\\', '/'), u0, StringComparison.OrdinalIgnoreCase));
            // A URI that names no entry is counted as missing rather than as a mismatch.
            if (ix < 0) { missing++; continue; }
            // Oversize members are not read and count as missing, not as mismatched.
            if (session.Entries[ix].Size > kMaxInner) { missing++; continue; }
            // A read failure is cached as null, so every later reference to that member also
            // counts as a mismatch without retrying.
            if (!shaCache.TryGetValue(ix, out actual))
            {
              try { actual = Convert.ToBase64String(SHA1.HashData(session.Read(ix))); }
              catch { actual = null; }
              shaCache[ix] = actual;
            }
            // An unreadable member counts as a mismatch, unlike one that is absent.
            if (actual == null) { mismatched++; continue; }
          }
          bool ok = actual == dv;
          // If the outer member is referenced more than once, selfOk reflects the last such
          // reference.
          if (isSelf) { seenSelf = true; selfOk = ok; }
          if (ok) { matched++; } else { mismatched++; }
        }
        // Verdicts go in fixed order: outer not referenced, outer digest wrong, any other
        // mismatch, then the cryptographic check.
        if (!seenSelf)
        { return "signature has no reference to the outer container (" + outerName +
                 ") — nothing here was the subject of the claim"; }
        if (!selfOk) { return "outer container (" + outerName + ") digest mismatch"; }
        if (mismatched > 0)
        {
          return "digest check failed: " + mismatched + "/" + refs.Count +
                 " signed member(s) digest to bytes that do not match";
        }
        // Example: 3 references with 2 matched and 1 missing give "2/3 digests verified, 1 absent
        // from scenario".
        var tail = matched + "/" + refs.Count + " digests verified" +
                   (missing > 0 ? ", " + missing + " absent from scenario" : "");
        string who; bool broken;
        // Runs only after every digest present in the package has matched.
        var core = CryptoCore(doc, out who, out broken);
        if (core == null)
        {
          return "signed by " + who + " (" + tail + ")";
        }
        // broken marks a referenced element whose digest failed; other CryptoCore failures leave
        // the digest-only verdict.
        if (broken)
        {
          return "CRYPTO FAILURE: " + core + " (signed content altered)";
        }
        // Covers unsupported algorithms, certificate chain failures and a failed RSA check alike.
        return "digests only (" + tail + "); signature not verified (" + core + ")";
      }
      catch (Exception ex)
      {
        return "signature check failed: " + ex.Message;
      }
    }

    /// <summary>Checks the XML signature itself: exclusive canonicalization
    /// of SignedInfo, SHA-1 digests of the same-document references and the
    /// RSA-SHA1 signature against the first embedded certificate, which must
    /// chain to a trusted root. Returns
    /// null only when everything checks out; <paramref name="broken"/> is set
    /// when a referenced element's digest does not match.</summary>
    private static string CryptoCore(XDocument doc, out string who, out bool broken)
    {
      // Defaults returned on every early exit: subject unknown and no digest break.
      who = "?"; broken = false;
      XElement signature = null;
      // The first Signature element in document order is used, whatever its namespace.
      foreach (var el in doc.Descendants())
      {
        if (el.Name.LocalName == "Signature") { signature = el; break; }
      }
      if (signature == null) { return "no Signature element"; }
      var signedInfo = FirstChild(signature, "SignedInfo");
      var sigVal = FirstChild(signature, "SignatureValue");
      if (signedInfo == null || sigVal == null) { return "Signature lacks SignedInfo or SignatureValue"; }
      string certText = null;
      // The certificate may sit at any depth under Signature; only the first one found is used.
      foreach (var el in signature.Descendants())
      {
        if (el.Name.LocalName == "X509Certificate") { certText = el.Value.Trim(); break; }
      }
      if (certText == null) { return "no embedded X509Certificate"; }
      // The algorithm URI is matched with EndsWith, so any value ending in the exclusive c14n URI
      // is accepted.
      string canon = (string)FirstChild(signedInfo, "CanonicalizationMethod")?.Attribute("Algorithm");
      if (canon == null || !canon.EndsWith("http://www.w3.org/2001/10/xml-exc-c14n#", StringComparison.Ordinal))
      { return "SignedInfo canonicalization algorithm unsupported (" + (canon ?? "(none given)") + ")"; }
      // Every Reference under SignedInfo must pass; the first failing one ends the check with its
      // reason.
      foreach (var r in signedInfo.Descendants())
      {
        if (r.Name.LocalName != "Reference") { continue; }
        var uri = (string)r.Attribute("URI");
        // This is the opposite filter to the file-reference walk: here only prefixed URIs are
        // allowed.
        if (uri == null || !uri.StartsWith("_I_AM_FIAT_A_", StringComparison.Ordinal))
        { return "SignedInfo reference outside the expected form (" + (uri ?? "no URI") + ")"; }
        var digestMethod = (string)FirstChild(r, "DigestMethod")?.Attribute("Algorithm");
        // Accepted when the algorithm URI ends in "#sha1"; anything else stops the check.
        if (digestMethod == null || !digestMethod.EndsWith("#sha1", StringComparison.Ordinal))
        { return "unsupported digest method (" + (digestMethod ?? "(none given)") + ")"; }
        foreach (var t in r.Descendants())
        {
          if (t.Name.LocalName != "Transform") { continue; }
          var alg = (string)t.Attribute("Algorithm");
          // A transform is accepted when its URI contains "c14n", yet the digest below always uses
          // C14n.Bytes regardless of the transform named.
          if (alg == null || alg.IndexOf("c14n", StringComparison.Ordinal) < 0)
          { return "unsupported transform (" + (alg ?? "(none given)") + ")"; }
        }
        // The URI is compared verbatim with an unqualified Id attribute; no leading '#' is
        // removed.
        string id = uri;
        XElement target = null;
        foreach (var el in doc.Descendants())
        {
          if ((string)el.Attribute("Id") == id) { target = el; break; }
        }
        if (target == null) { return "referenced element \"" + id + "\" not found"; }
        string dv = null;
        foreach (var d in r.Descendants())
        {
          if (d.Name.LocalName == "DigestValue") { dv = d.Value.Trim(); break; }
        }
        if (dv == null) { return "no DigestValue for \"" + id + "\""; }
        // This call sits outside the try below, so a depth-limit exception from C14n reaches
        // VerifySignatures' catch instead.
        if (Convert.ToBase64String(SHA1.HashData(C14n.Bytes(target))) != dv)
        {
          broken = true;
          return "digest of \"" + id + "\" does not match";
        }
      }
      try
      {
        var c = new X509Certificate2(Convert.FromBase64String(certText));
        who = ShortName(c.Subject);
        // Revocation is not checked; the chain only has to build to a root trusted on this
        // machine.
        using (var chain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } })
        {
          if (!chain.Build(c)) { return "signing certificate " + who + " does not chain to a trusted root"; }
        }
        using (var rsa = c.GetRSAPublicKey())
        {
          if (rsa == null) { return "signing certificate carries no RSA public key to check the claim against"; }
          // SignedInfo is canonicalized with the same C14n used for the reference digests.
          byte[] siBytes = C14n.Bytes(signedInfo);
          byte[] sig = Convert.FromBase64String(sigVal.Value.Trim());
          // Returns null only on a valid PKCS#1 v1.5 SHA-1 signature, which is the case
          // VerifySignatures reports as signed.
          return rsa.VerifyData(siBytes, sig, HashAlgorithmName.SHA1,
                                RSASignaturePadding.Pkcs1) ? null
                 : "RSA-SHA1 (MZKit-reported model) does not check out";
        }
      }
      catch (Exception ex)
      {
        // Bad Base64, an unparsable certificate or a C14n failure here end up as type and message,
        // with broken left false.
        return ex.GetType().Name + ": " + ex.Message;
      }
    }

    /// <summary>
    /// Looks only at direct children and matches by local name, ignoring the namespace.
    /// </summary>
    private static XElement FirstChild(XElement parent, string local)
    {
      foreach (var el in parent.Elements()) { if (el.Name.LocalName == local) { return el; } }
      return null;
    }

    /// <summary>Reduces a certificate subject to its CN part.</summary>
    private static string ShortName(string subject)
    {
      // Splits on every comma and returns the first part starting with CN=, prefix kept; "CN=Foo,
      // O=Bar" gives "CN=Foo".
      if (string.IsNullOrEmpty(subject)) { return "?"; }
      foreach (var part in subject.Split(','))
      {
        var p = part.Trim();
        if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) { return p; }
      }
      // Without a CN part the raw subject is returned, cut to 40 characters.
      return subject.Length > 40 ? subject.Substring(0, 40) : subject;
    }
  }

  /// <summary>
  /// XMLDSIG exclusive canonicalization (xml-exc-c14n#), implemented just far
  /// enough for the scenario's own signature.xml.
  /// </summary>
  internal static class C14n
  {
    /// <summary>Depth cap, checked in a pre-pass before any output is built.</summary>
    internal const int MaxDepth = 128;

    /// <summary>Canonicalizes <paramref name="apex"/> and its subtree.</summary>
    public static byte[] Bytes(XElement apex)
    {
      // Pre-pass: refuse before any output buffer exists.
      {
        // The walk is iterative so that a very deep document cannot exhaust the call stack before
        // the limit applies.
        var stack = new Stack<(XElement e, int depth)>();
        stack.Push((apex, 1));
        while (stack.Count > 0)
        {
          var (e, d) = stack.Pop();
          // The apex is depth 1, so an element 128 levels below it (depth 129) throws.
          if (d > MaxDepth)
          { throw new InvalidDataException(
              "signature subject nests deeper than the " + MaxDepth + "-element probe limit"); }
          foreach (var ch in e.Elements()) { stack.Push((ch, d + 1)); }
        }
      }
      // Canonical text is built in full in memory before encoding; UTF8Encoding(false) writes no
      // byte-order mark.
      var sb = new StringBuilder();
      // The apex starts from an empty rendered axis.
      Walk(sb, apex, new Dictionary<string, string>(StringComparer.Ordinal));
      // XMLDSIG mandates UTF-8.
      return new UTF8Encoding(false).GetBytes(sb.ToString());
    }

    /// <summary>
    /// Nodes other than elements, text and processing instructions, comments among them, fall
    /// through the switch and emit nothing.
    /// </summary>
    private static void Walk(StringBuilder sb, XNode node,
                             Dictionary<string, string> rendered)
    {
      switch (node)
      {
        case XElement el:
          {
            // Starts from the parent's rendered bindings so this element can tell which
            // declarations are new.
            var nsDecls = new Dictionary<string, string>(rendered, StringComparer.Ordinal);
            var childNs = new List<KeyValuePair<string, string>>();
            // Only visibly utilized prefixes are rendered; a declaration
            // redundant with the rendered axis is suppressed.
            var used = new List<(XNamespace ns, bool attr)> { (el.Name.Namespace, false) };
            foreach (var a in el.Attributes())
            {
              if (!a.IsNamespaceDeclaration && a.Name.Namespace != XNamespace.None &&
                  a.Name.Namespace != XNamespace.Xml) { used.Add((a.Name.Namespace, true)); }
            }
            foreach (var (ns, isAttr) in used)
            {
              // Elements in no namespace use the "" prefix; a null prefix for an element's
              // namespace also falls back to the default.
              string p = ns == XNamespace.None ? "" : el.GetPrefixOfNamespace(ns);
              // An attribute namespace with no in-scope prefix declares nothing; Qname then prints
              // the attribute's local name alone.
              if (p == null) { if (isAttr) { continue; } p = ""; }
              nsDecls.TryGetValue(p, out var cur);
              // Example: an element in no namespace under a rendered default of "urn:a" gets
              // xmlns="", while one matching the axis declares nothing.
              if ((cur ?? "") != ns.NamespaceName)
              { childNs.Add(new KeyValuePair<string, string>(p, ns.NamespaceName)); nsDecls[p] = ns.NamespaceName; }
            }
            // Ordinal sorting by prefix puts a default declaration, whose key is "", ahead of
            // prefixed ones.
            childNs.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));

            var attrs = new List<XAttribute>();
            // Exclusive canonicalization renders no xml:* attributes inherited
            // from ancestors; only the element's own ones.
            foreach (var a in el.Attributes())
            {
              if (a.IsNamespaceDeclaration) { continue; }
              attrs.Add(a);
            }
            // Attributes sort by namespace URI, then local name; unqualified attributes have an
            // empty URI and so come first.
            attrs.Sort((x, y) =>
            {
              int c = string.CompareOrdinal(x.Name.NamespaceName, y.Name.NamespaceName);
              return c != 0 ? c : string.CompareOrdinal(x.Name.LocalName, y.Name.LocalName);
            });

            // The prefix is looked up from nsDecls, which already includes this element's new
            // declarations.
            string name = Qname(el.Name, nsDecls);
            sb.Append('<').Append(name);
            foreach (var kv in childNs)
            {
              sb.Append(kv.Key.Length == 0 ? " xmlns=\"" : " xmlns:" + kv.Key + "=\"");
              Escape(sb, kv.Value, true).Append('"');
            }
            foreach (var a in attrs)
            {
              sb.Append(' ').Append(Qname(a.Name, nsDecls, true)).Append("=\"");
              Escape(sb, a.Value, true).Append('"');
            }
            sb.Append('>');
            {
              // Rendered axis = enclosing declarations + THIS element's effective ones
              var axis = new Dictionary<string, string>(nsDecls, StringComparer.Ordinal);
              // Children receive the bindings rendered here, so an identical declaration is not
              // repeated below.
              foreach (var (k, v) in childNs) { axis[k] = v; }
              foreach (var c in el.Nodes()) { Walk(sb, c, axis); }
            }
            sb.Append("</").Append(name).Append('>');
            break;
          }
        // Text nodes use element-content escaping, where quotes, tabs and line feeds stay literal.
        case XText t:
          Escape(sb, t.Value, false); break;
        // Processing instructions print their target, then a single space and the data only when
        // data is present.
        case XProcessingInstruction pi:
          sb.Append("<?").Append(pi.Target);
          if (!string.IsNullOrEmpty(pi.Data)) { sb.Append(' ').Append(pi.Data); }
          sb.Append("?>");
          break;
      }
    }

    /// <summary>
    /// For attributes, noDefault stops an unprefixed name from being taken from a default binding.
    /// </summary>
    private static string Qname(XName n, Dictionary<string, string> nsDecls, bool noDefault = false)
    {
      string ns = n.NamespaceName;
      if (ns.Length == 0) { return n.LocalName; }
      if (ns == XNamespace.Xml.NamespaceName) { return "xml:" + n.LocalName; }
      // Returns the first prefix found bound to the namespace URI; for attributes, a default-only
      // binding is skipped.
      foreach (var kv in nsDecls)
      {
        if (kv.Value == ns && (!noDefault || kv.Key.Length > 0))
        {
          return kv.Key.Length == 0 ? n.LocalName : kv.Key + ":" + n.LocalName;
        }
      }
      // With no binding found, the name is printed without any prefix.
      return n.LocalName;
    }

    /// <summary>
    /// Returns the same builder, so calls can chain an Append after the escaped value.
    /// </summary>
    private static StringBuilder Escape(StringBuilder sb, string s, bool attr)
    {
      foreach (char ch in s)
      {
        switch (ch)
        {
          case '&': sb.Append("&amp;"); break;
          case '<': sb.Append("&lt;"); break;
          // '>' is escaped only in text, as canonical XML requires.
          case '>': if (attr) { sb.Append('>'); } else { sb.Append("&gt;"); } break;
          case '"': sb.Append(attr ? "&quot;" : "\""); break;
          // Carriage returns are escaped in both text and attribute values.
          case '\r': sb.Append("&#xD;"); break;
          case '\n': sb.Append(attr ? "&#xA;" : "\n"); break;
          case '\t': sb.Append(attr ? "&#x9;" : "\t"); break;
          default: sb.Append(ch); break;
        }
      }
      return sb;
    }
  }
}
