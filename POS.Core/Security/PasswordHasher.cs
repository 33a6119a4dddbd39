/*
 * Hashes passwords with PBKDF2-SHA256 and a random salt, and checks a password against such a
 * stored hash.
 */
using System.Security.Cryptography;

namespace POS.Core.Security;

/// <summary>Salted PBKDF2-SHA256 password hashes stored as "iterations.salt.hash" (base64 parts).</summary>
public static class PasswordHasher
{
    /// <summary>
    /// Each hash stores its own count and Verify reads it from there, so changing this affects only
    /// new hashes.
    /// </summary>
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int KeySize = 32;

    public static string Hash(string password)
    {
        // A new salt on each call, so the same password gives a different string each time.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(key)}";
    }

    /// <summary>False for a wrong password and for a missing or malformed hash.</summary>
    public static bool Verify(string password, string? hash)
    {
        if (string.IsNullOrEmpty(hash))
            return false;
        var parts = hash.Split('.');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations < 1)
            return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[1]);
            expected = Convert.FromBase64String(parts[2]);
        }
        catch (FormatException)
        {
            return false;
        }
        if (salt.Length == 0 || expected.Length == 0)
            return false;

        // The key length comes from the stored hash, and a null password is hashed as empty text.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        // The time taken does not depend on where the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
