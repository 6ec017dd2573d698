/*
 * Checks whether a stored RustDesk credential matches an expected secret. A prefix selects between
 * two encodings, and both are unsealed with XSalsa20-Poly1305 under a 32-byte key. With "00" the
 * unsealed bytes are the secret itself. With "01" they hold a second "00"-prefixed Base64 SHA-256
 * digest of the secret plus salt. Malformed input gives false instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using NaCl;

namespace SupportApp.Core;

public static class RustDeskCredential
{
    public static bool Matches(string stored, string salt, string expected, byte[] key)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(stored) || key.Length != 32) return false;
        // A stored value equal to the expected text is accepted as it is, before any prefix or key
        // handling.
        if (stored == expected) return true;
        if (!stored.StartsWith("00", StringComparison.Ordinal) && !stored.StartsWith("01", StringComparison.Ordinal)) return false;
        try
        {
            byte[] sealedValue = Convert.FromBase64String(stored[2..]);
            byte[]? sodium = null;
            // A sealed value of at least 41 bytes whose first byte is 1 carries its own 24-byte
            // nonce in bytes 1 to 24, with the box after it.
            if (sealedValue.Length >= 1 + 24 + 16 && sealedValue[0] == 1) sodium = Open(sealedValue[25..], sealedValue[1..25], key);
            // If there is no header, or opening with the header fails, the whole value is tried as
            // a box under a nonce of 24 zero bytes.
            sodium ??= Open(sealedValue, new byte[24], key);
            if (sodium is null) return false;
            if (stored.StartsWith("00", StringComparison.Ordinal))
                return CryptographicOperations.FixedTimeEquals(sodium, Encoding.UTF8.GetBytes(expected));
            // The digest form needs a salt, because the hash covers expected plus salt.
            if (string.IsNullOrEmpty(salt)) return false;
            string digested = Encoding.UTF8.GetString(sodium);
            if (!digested.StartsWith("00", StringComparison.Ordinal)) return false;
            byte[] observed = Convert.FromBase64String(digested[2..]);
            byte[] expectedDigest = SHA256.HashData(Encoding.UTF8.GetBytes(expected + salt));
            return CryptographicOperations.FixedTimeEquals(observed, expectedDigest);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    private static byte[]? Open(ReadOnlySpan<byte> cipher, byte[] nonce, byte[] key)
    {
        // The last 16 bytes of a box are the Poly1305 tag, so the plaintext is 16 bytes shorter. A
        // 16-byte box opens to an empty array.
        if (cipher.Length < 16) return null;
        using XSalsa20Poly1305 box = new(key);
        byte[] plaintext = new byte[cipher.Length - 16];
        return box.TryDecrypt(plaintext, cipher, nonce) ? plaintext : null;
    }
}
