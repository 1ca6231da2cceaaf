/*
 * Keeps a SAM key and a Census key in one file encrypted with Windows DPAPI for the current user
 * plus fixed entropy. Load and Save share one static lock, and Save re-reads the stored keys
 * through LoadCore inside it before merging, so concurrent saves in one process do not lose each
 * other's changes. ImportFile parses KEY=value text and ends in Save, so imported keys pass the
 * same checks and the same atomic write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ValroLor
{
    public sealed class OpportunityUsCredentialStore
    {
        /// <summary>
        /// Maximum caps the encrypted file and SetupMaximum the import text, both in bytes.
        /// Changing Entropy makes existing files fail to decrypt, which Load reports as
        /// InvalidDataException. Sync is static, so the lock also covers instances pointing at
        /// different folders.
        /// </summary>
        private const int Maximum = 131072, SetupMaximum = 65536; private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrivaDor.US.Opportunities.Keys.v1"); private static readonly object Sync = new object(); private readonly string folder, path;
        /// <summary>
        /// With no folder given, the file lives under the user's local application data; an
        /// explicit folder is made absolute once, here, against the current directory.
        /// </summary>
        public OpportunityUsCredentialStore(string explicitFolder = null) { folder = explicitFolder == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaDor", "Integrations") : Path.GetFullPath(explicitFolder); path = Path.Combine(folder, "us-opportunities.bin"); }
        /// <summary>
        /// Rejects an empty or oversized file before allocating, then loops because Read may return
        /// fewer bytes than asked. Ending short, or finding one more byte afterwards, means the
        /// file changed during the read.
        /// </summary>
        private static byte[] ReadBounded(string file, int maximum) { using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException("Protected US setup exceeds its bounded payload budget."); byte[] result = new byte[(int)stream.Length]; int offset = 0, read; while (offset < result.Length && (read = stream.Read(result, offset, result.Length - offset)) != 0) offset += read; if (offset != result.Length || stream.ReadByte() != -1) throw new InvalidDataException("US setup could not be read consistently."); return result; } }
        /// <summary>
        /// Null becomes "" and surrounding whitespace is trimmed; what remains must be at most 4096
        /// printable ASCII characters without spaces, so " ab12 " yields "ab12" while "ab 12"
        /// throws. An empty result is allowed and means no key.
        /// </summary>
        private static string Key(string value) { value = (value ?? "").Trim(); if (value.Length > 4096) throw new ArgumentException("US source key exceeds its bounded setup budget."); foreach (char c in value) if (char.IsControl(c) || char.IsWhiteSpace(c) || c < 33 || c > 126) throw new ArgumentException("US source key must be one bounded API token."); return value; }
        /// <summary>
        /// A missing file yields empty keys. The plaintext must be an int version 1 followed by
        /// exactly two length-prefixed UTF-8 strings; a failed decrypt, truncation, bad UTF-8 or a
        /// key failing Key all become one generic InvalidDataException. The plaintext buffer is
        /// zeroed in finally on every path.
        /// </summary>
        private OpportunityUsKeys LoadCore() { OpportunityAccess.RequireRead(); if (!File.Exists(path)) return new OpportunityUsKeys(); byte[] plain = null; try { byte[] encrypted = ReadBounded(path, Maximum); plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser); if (plain.Length > 16384) throw new InvalidDataException("Protected US setup is invalid or cannot be opened by this Windows user."); using (MemoryStream stream = new MemoryStream(plain, false)) using (BinaryReader reader = new BinaryReader(stream, new UTF8Encoding(false, true))) { if (reader.ReadInt32() != 1) throw new InvalidDataException("Protected US setup version is unsupported."); OpportunityUsKeys result = new OpportunityUsKeys { SamKey = Key(reader.ReadString()), CensusKey = Key(reader.ReadString()) }; if (stream.Position != stream.Length) throw new InvalidDataException("Protected US setup contains unrecognized fields."); OpportunityAccess.RequireRead(); return result; } }
            catch (UnauthorizedAccessException) { throw new UnauthorizedAccessException("US source setup access is denied."); }
            catch (Exception exception) { if (!(exception is CryptographicException || exception is IOException || exception is ArgumentException || exception is DecoderFallbackException || exception is FormatException)) throw; throw new InvalidDataException("Protected US setup is invalid or cannot be opened by this Windows user."); }
            finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
        }
        public OpportunityUsKeys Load() { lock (Sync) return LoadCore(); }
        /// <summary>
        /// Empty replacements keep the stored value and the clear flags take priority, so Save("",
        /// "NEW", false, false) keeps the SAM key and sets the Census key to NEW. Because it merges
        /// through LoadCore, an unreadable existing file makes Save throw instead of overwriting
        /// it. The encrypted data goes to a uniquely named temporary file flushed to disk, which
        /// then replaces the target, keeping a .bak copy, or is moved in when no target exists.
        /// </summary>
        public void Save(string samReplacement, string censusReplacement, bool clearSam, bool clearCensus) { lock (Sync) { OpportunityAccess.RequireWrite(); string sam = Key(samReplacement), census = Key(censusReplacement); OpportunityUsKeys current = LoadCore(); if (clearSam) current.SamKey = ""; else if (sam.Length > 0) current.SamKey = sam; if (clearCensus) current.CensusKey = ""; else if (census.Length > 0) current.CensusKey = census; byte[] plain = null; byte[] stored; try { using (MemoryStream stream = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false, true))) { writer.Write(1); writer.Write(current.SamKey); writer.Write(current.CensusKey); writer.Flush(); plain = stream.ToArray(); } stored = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser); } catch (CryptographicException) { throw new InvalidDataException("Windows could not protect US setup for this user."); } finally { if (plain != null) Array.Clear(plain, 0, plain.Length); } if (stored.Length > Maximum) throw new InvalidDataException("Protected US setup exceeds its storage budget."); OpportunityAccess.RequireWrite(); Directory.CreateDirectory(folder); string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(stored, 0, stored.Length); output.Flush(true); } OpportunityAccess.RequireWrite(); if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true); else File.Move(temporary, path); } catch (UnauthorizedAccessException) { throw new UnauthorizedAccessException("US source setup access is denied."); } catch (IOException) { throw new IOException("Protected US source setup could not be saved atomically."); } finally { if (File.Exists(temporary)) { try { File.Delete(temporary); } catch {} } } } }

        public void ImportFile(string file)
        {
            OpportunityAccess.RequireWrite();
            if (string.IsNullOrWhiteSpace(file)) throw new ArgumentException("Select one bounded local US setup file.");
            // Decoding is strict UTF-8, so invalid bytes throw instead of being silently replaced.
            string contents; try { contents = new UTF8Encoding(false, true).GetString(ReadBounded(file, SetupMaximum)); } catch (UnauthorizedAccessException) { throw new UnauthorizedAccessException("US setup import access is denied."); } catch (IOException) { throw new InvalidDataException("US setup import is missing, unreadable or oversized."); } catch (DecoderFallbackException) { throw new InvalidDataException("US setup import must be bounded UTF-8 text."); }
            Dictionary<string,string> fields=new Dictionary<string,string>(StringComparer.Ordinal);
            string[] lines = contents.TrimStart('\uFEFF').Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in lines)
            {
                string line = item.Trim(); if (line.Length == 0) continue;
                // Only the first '=' separates, so a value may contain '='; a line starting with
                // '=' gives 0 and is rejected.
                int separator = line.IndexOf('=');
                if (separator <= 0) throw new InvalidDataException("US setup import must use recognized KEY=value fields.");
                string name = line.Substring(0, separator).Trim();
                if ((name != "SAM_API_KEY" && name != "CENSUS_API_KEY") || fields.ContainsKey(name)) throw new InvalidDataException("US setup import contains duplicate or unrecognized fields.");
                fields.Add(name, Key(line.Substring(separator + 1)));
            }
            if (fields.Count == 0) throw new InvalidDataException("US setup import contains no recognized source keys.");
            // An absent field stays null, which Key turns into "", so Save keeps that stored key:
            // a file holding only SAM_API_KEY=abc replaces the SAM key and leaves the Census key
            // as it was.
            string sam; fields.TryGetValue("SAM_API_KEY", out sam); string census; fields.TryGetValue("CENSUS_API_KEY", out census);
            OpportunityAccess.RequireWrite(); Save(sam, census, false, false); // one protected, whole-snapshot transactional save
        }
    }
}
