/*
 * Stores and checks employee passwords as salted PBKDF2-HMAC-SHA256 hashes, and defines the
 * profile and session records the access layer passes around. Create validates the length, draws a
 * 32-byte random salt and derives with WorkFactor iterations. The constructor rejects records
 * whose salt or hash isn't 32 bytes, or whose count falls outside WorkFactor to 2,000,000. Verify
 * re-derives with the stored salt and count and compares without exiting early.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ValroLor {
internal sealed class EmployeePassword {
    internal const int WorkFactor = 600000;
    internal readonly string Salt, Hash;
    internal readonly int Iterations;
    internal EmployeePassword(string salt, string hash, int iterations) {
        Salt = salt; Hash = hash; Iterations = iterations; Validate();
    }
    internal static EmployeePassword Create(string password) {
        ValidatePassword(password);
        byte[] salt = new byte[32];
        using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(salt);
        byte[] hash = Derive(password, salt, WorkFactor);
        return new EmployeePassword(Convert.ToBase64String(salt), Convert.ToBase64String(hash), WorkFactor);
    }
    internal static void ValidatePassword(string password) {
        // Length limits count UTF-16 chars, and a password of only whitespace is rejected even
        // when it is long enough.
        if (password == null || password.Length < 12 || password.Length > 256 || password.Trim().Length == 0) throw new ArgumentException("Choose a password between 12 and 256 characters. Spaces are allowed.");
    }
    void Validate() {
        try { if (Iterations < WorkFactor || Iterations > 2000000 || Convert.FromBase64String(Salt).Length != 32 || Convert.FromBase64String(Hash).Length != 32) throw new FormatException(); }
        catch (Exception ex) { throw new InvalidOperationException("An employee password record is damaged. Restore the local employee database from a trusted backup.", ex); }
    }
    internal bool Verify(string password) {
        if (password == null || password.Length > 256) return false;
        byte[] candidate = Derive(password, Convert.FromBase64String(Salt), Iterations), expected = Convert.FromBase64String(Hash);
        int difference = 0;
        // OR-accumulates every byte difference so the comparison time doesn't depend on where the
        // first mismatch is.
        for (int i = 0; i < candidate.Length; i++) difference |= candidate[i] ^ expected[i];
        Array.Clear(candidate, 0, candidate.Length);
        return difference == 0;
    }
    internal static byte[] Derive(string password, byte[] salt, int iterations) {
        if (password == null || salt == null || iterations < 1 || iterations > 2000000) throw new ArgumentException("Invalid password derivation parameters.");
        // block is the salt followed by the big-endian 32-bit block index 1, which yields a single
        // 32-byte block of output.
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password), block = new byte[salt.Length + 4];
        Buffer.BlockCopy(salt, 0, block, 0, salt.Length);
        block[block.Length - 1] = 1;
        try {
            using (var hmac = new HMACSHA256(passwordBytes)) {
                byte[] first = hmac.ComputeHash(block), previous = (byte[])first.Clone(), output = (byte[])first.Clone();
                // Each round hashes the previous round's output and XORs it into the result, so n
                // iterations give U1 xor U2 ... xor Un.
                for (int i = 1; i < iterations; i++) {
                    byte[] next = hmac.ComputeHash(previous);
                    Array.Clear(previous, 0, previous.Length);
                    previous = next;
                    for (int j = 0; j < output.Length; j++) output[j] ^= previous[j];
                }
                Array.Clear(first, 0, first.Length); Array.Clear(previous, 0, previous.Length);
                return output;
            }
        } finally { Array.Clear(passwordBytes, 0, passwordBytes.Length); }
    }
}
/// <summary>
/// Immutable snapshot of an employee; Role is a string matched against the role names in
/// EmployeeAccess.Allows.
/// </summary>
internal sealed class EmployeeProfile {
    internal readonly string Id, Login, DisplayName, Role;
    internal readonly bool Active;
    internal EmployeeProfile(string id, string login, string name, string role, bool active) { Id = id; Login = login; DisplayName = name; Role = role; Active = active; }
}
internal sealed class EmployeeSession {
    internal readonly EmployeeProfile Profile;
    internal readonly string Stamp;
    internal EmployeeSession(EmployeeProfile profile, string stamp) { Profile = profile; Stamp = stamp; }
    /// <summary>
    /// Actor string in the same employee:Id form that EmployeeAccess.CurrentActor builds.
    /// </summary>
    internal string Actor { get { return "employee:" + Profile.Id; } }
}
}
