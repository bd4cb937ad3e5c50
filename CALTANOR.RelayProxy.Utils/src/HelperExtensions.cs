/*
 * Helpers for SHA-512 hashing, random secret generation, looking up a stored item by its hash, and
 * equality checks that allow null. ToSha512 produces uppercase hex. GetMatchingSecretByHash
 * compares a candidate hash with each stored hash regardless of letter case, using a fixed-time
 * byte comparison for each one.
 */
using System.Security.Cryptography;
using System.Text;
namespace CALTANOR.RelayProxy.Utils;

public static class HelperExtensions {
    const string SECRET_CHARACTERS = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!?#@";

    public static string ToSha512(this string input) {
        using SHA512 sha = SHA512.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        // Convert.ToHexString gives uppercase hex, 128 characters for the 64-byte digest.
        return Convert.ToHexString(sha.ComputeHash(bytes));
    }

    public static string GenerateSecret(int length) {
        var output = new char[length];
        var data = new byte[length];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(data);

        // Each random byte picks a character by its remainder over the 66-character set; for
        // example, byte 200 gives 200 % 66 = 2, which is 'C'.
        for (var i = 0; i < length; i++)
            output[i] = SECRET_CHARACTERS[data[i] % SECRET_CHARACTERS.Length];

        return new string(output);

    }

    public static TSecret? GetMatchingSecretByHash<TSecret>(this string candidateHash, Func<TSecret, string> hashSelector, params IEnumerable<TSecret> storedSecrets) {
        // Both sides are uppercased, so hex case does not matter. The first stored item whose hash
        // matches is returned, or default when none matches or the sequence is empty.
        var candidateBytes = Encoding.UTF8.GetBytes(candidateHash.ToUpperInvariant());

        return storedSecrets.FirstOrDefault(storedSecret => {
            var storedHash = hashSelector(storedSecret);
            var storedBytes = Encoding.UTF8.GetBytes(storedHash.ToUpperInvariant());

            return candidateBytes.Length == storedBytes.Length &&
                CryptographicOperations.FixedTimeEquals(candidateBytes, storedBytes);
        });
    }

    public static bool EqualsWithNullCheck<T>(this T first, T other) where T : class {
        if (first == null && other != null) {
            return false;
        }
        if (other == null && first != null) {
            return false;
        }
        // Two nulls count as equal; otherwise first's own Equals decides.
        if (first == null && other == null) {
            return true;
        }
        return first!.Equals(other);
    }
}
