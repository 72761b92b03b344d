/*
 * Checks license tickets against a set of RSA public keys. The constructor indexes each key by a
 * short id derived from its SHA-256 hash. ValidateToken decodes the ticket, verifies the signature
 * over the raw payload bytes, then reads fields with a small text scanner and checks the version,
 * a fixed-value field, the issue and expiry times, and the subject. Time checks use the later of
 * the current clock and a last known time. GetRemainingLifetime reuses ValidateToken and returns
 * the seconds left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;

/// <summary>
/// 라이선스 티켓 검증 — "{payloadB64}.{sigB64}" / URL-safe Base64, 서명 RSA (SHA256).
/// 서버는 공개키 + 클럭 + ticket만 보고 판정 (공격자가 키를 만들 수 없음).
/// </summary>
internal sealed class TokenVerifier
{
    /// <summary>
    /// Maps key id to key, keeping the first key when two ids collide. It serves the fast lookup by
    /// the ticket's key id field.
    /// </summary>
    private readonly Dictionary<string, string> keysById;
    /// <summary>
    /// Holds every non-empty key in input order, including keys whose id couldn't be computed. The
    /// fallback search walks this list.
    /// </summary>
    private readonly List<string> publicKeys;

    internal TokenVerifier(IEnumerable<string> keys)
    {
        publicKeys = new List<string>();
        keysById = new Dictionary<string, string>(StringComparer.Ordinal);
        if (keys == null)
        {
            return;
        }
        foreach (string key in keys)
        {
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }
            publicKeys.Add(key);
            // A key that isn't valid Base64 makes ComputeKeyId throw. Such a key stays in
            // publicKeys but gets no id entry.
            string keyId;
            try
            {
                keyId = ComputeKeyId(key);
            }
            catch
            {
                continue;
            }
            if (!keysById.ContainsKey(keyId))
            {
                keysById[keyId] = key;
            }
        }
    }

    /// <summary>
    /// Declared above Default so that it is initialized first, because static field initializers
    /// run in text order. Swapping them would hand Default a null array and leave it with no keys.
    /// </summary>
    private static readonly string[] BundledKeys = new string[] { ResourceStrings.fqv(-1226089466), ResourceStrings.fqv(-1226089113) };

    public static readonly TokenVerifier Default = new TokenVerifier(BundledKeys);

    /// <summary>
    /// Returns the dictionary's live key collection, not a copy.
    /// </summary>
    internal ICollection<string> GetFingerprints()
    {
        return keysById.Keys;
    }

    public ModuleStatus ValidateToken(string token, Func<string, bool> isSubjectAllowed, DateTime now, DateTime lastKnownTime, out string reason)
    {
        // Default reason for early rejections that set no reason of their own.
        reason = ResourceStrings.fqv(-1226088504);
        if (string.IsNullOrEmpty(token) || isSubjectAllowed == null)
        {
            return ModuleStatus.NotUsable;
        }
        // Splits at the first dot. A missing dot, a dot at index 0 or a trailing dot leaves one
        // side empty and is rejected; for example, "abc." has separator 3, which equals Length -
        // 1.
        int separator = token.IndexOf('.');
        if (separator <= 0 || separator == token.Length - 1)
        {
            return ModuleStatus.NotUsable;
        }
        byte[] payloadBytes;
        byte[] signature;
        string payload;
        try
        {
            payloadBytes = Base64UrlDecode(token.Substring(0, separator));
            signature = Base64UrlDecode(token.Substring(separator + 1));
            payload = Encoding.UTF8.GetString(payloadBytes);
        }
        catch (Exception)
        {
            reason = ResourceStrings.fqv(-1226088458);
            return ModuleStatus.NotUsable;
        }
        // The key id is read from the still-unverified payload and serves only as a hint, because
        // VerifySignature falls back to trying every key.
        if (!VerifySignature(payloadBytes, signature, ReadField(payload, ResourceStrings.fqv(-1226088474))))
        {
            reason = ResourceStrings.fqv(-1226088676);
            return ModuleStatus.NotUsable;
        }
        // Later failures without a reason of their own report this one.
        reason = ResourceStrings.fqv(-1226088695);
        int version;
        if (!int.TryParse(ReadField(payload, ResourceStrings.fqv(-1226088648)), NumberStyles.Integer, CultureInfo.InvariantCulture, out version) || version != 1)
        {
            return ModuleStatus.NotUsable;
        }
        if (!string.Equals(ReadField(payload, ResourceStrings.fqv(-1226085604)), ResourceStrings.fqv(-1226085617), StringComparison.Ordinal))
        {
            return ModuleStatus.NotUsable;
        }
        long issuedAt;
        if (!long.TryParse(ReadField(payload, ResourceStrings.fqv(-1226088656)), NumberStyles.Integer, CultureInfo.InvariantCulture, out issuedAt))
        {
            return ModuleStatus.NotUsable;
        }
        long expiresAt;
        if (!long.TryParse(ReadField(payload, ResourceStrings.fqv(-1226088666)), NumberStyles.Integer, CultureInfo.InvariantCulture, out expiresAt))
        {
            return ModuleStatus.NotUsable;
        }
        if (expiresAt < issuedAt)
        {
            return ModuleStatus.NotUsable;
        }
        string subject = ReadField(payload, ResourceStrings.fqv(-1226088612));
        if (string.IsNullOrEmpty(subject))
        {
            return ModuleStatus.NotUsable;
        }
        if (!isSubjectAllowed(subject))
        {
            reason = ResourceStrings.fqv(-1226088622);
            return ModuleStatus.NotUsable;
        }
        // Taking the later of the two times means a clock set back cannot rewind the check. With
        // now at 1000 s and lastKnownTime at 1500 s, current is 1500, so a ticket expiring at 1200
        // counts as expired.
        long current = Math.Max(ToUnixSeconds(now), ToUnixSeconds(lastKnownTime));
        if (current < issuedAt)
        {
            reason = ResourceStrings.fqv(-1226088580);
            return ModuleStatus.NotUsable;
        }
        if (current > expiresAt)
        {
            reason = ResourceStrings.fqv(-1226088598);
            return ModuleStatus.NotUsable;
        }
        // Success is the only path that returns a null reason.
        reason = null;
        return ModuleStatus.Usable;
    }

    public long? GetRemainingLifetime(string token, Func<string, bool> isSubjectAllowed, DateTime now, DateTime lastKnownTime)
    {
        string reason;
        if (ValidateToken(token, isSubjectAllowed, now, lastKnownTime, out reason) != ModuleStatus.Usable)
        {
            return null;
        }
        // ValidateToken has already proven the dot position and the payload decoding, so these
        // steps can't fail here.
        int separator = token.IndexOf('.');
        string payload = Encoding.UTF8.GetString(Base64UrlDecode(token.Substring(0, separator)));
        long expiresAt;
        if (!long.TryParse(ReadField(payload, ResourceStrings.fqv(-1226088666)), NumberStyles.Integer, CultureInfo.InvariantCulture, out expiresAt))
        {
            return null;
        }
        // Measured from the same current time as validation and never negative. For example,
        // expiresAt 2000 with current 1500 gives 500 seconds.
        return expiresAt - Math.Max(ToUnixSeconds(now), ToUnixSeconds(lastKnownTime));
    }

    private bool VerifySignature(byte[] payload, byte[] signature, string keyId)
    {
        string key;
        // Tries the key named by the id first, then every key in order. The named key is tried a
        // second time when its first check fails.
        if (!string.IsNullOrEmpty(keyId) && keysById.TryGetValue(keyId, out key) && VerifyWithKey(key, payload, signature))
        {
            return true;
        }
        for (int i = 0; i < publicKeys.Count; i++)
        {
            if (VerifyWithKey(publicKeys[i], payload, signature))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds an RSA key from the modulus text wrapped in resource-string XML, hashes data with
    /// SHA-256, and verifies the signature over that hash. Any exception, from bad XML to a
    /// malformed signature, counts as a failed check.
    /// </summary>
    private static bool VerifyWithKey(string modulus, byte[] data, byte[] signature)
    {
        try
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                // Set so that the imported key isn't kept in the key container after the provider
                // is disposed.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(ResourceStrings.fqv(-1226092388) + modulus + ResourceStrings.fqv(-1226092353));
                byte[] hash;
                using (SHA256Managed sha = new SHA256Managed())
                {
                    hash = sha.ComputeHash(data);
                }
                return rsa.VerifyHash(hash, ResourceStrings.fqv(-1226092345), signature);
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The id is the first 8 characters of the URL-safe Base64 SHA-256 of the decoded key. This
    /// throws when key isn't valid Base64.
    /// </summary>
    internal static string ComputeKeyId(string key)
    {
        using (SHA256Managed sha = new SHA256Managed())
        {
            return Base64UrlEncode(sha.ComputeHash(Convert.FromBase64String(key))).Substring(0, 8);
        }
    }

    private static string Base64UrlEncode(byte[] data)
    {
        // Drops trailing '=' padding and swaps '+' and '/' for '-' and '_'.
        return Convert.ToBase64String(data).TrimEnd(new char[] { '=' }).Replace('+', '-').Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string text)
    {
        text = text.Replace('-', '+').Replace('_', '/');
        // Pads the length toward a multiple of 4 by appending a resource string for remainders 2
        // and 3. Remainder 1 is left as is, and Convert.FromBase64String throws on it.
        switch (text.Length % 4)
        {
            case 2:
                text += ResourceStrings.fqv(-1226092310);
                break;
            case 3:
                text += ResourceStrings.fqv(-1226098470);
                break;
        }
        return Convert.FromBase64String(text);
    }

    private static long ToUnixSeconds(DateTime time)
    {
        // DateTime subtraction ignores Kind, so the value's ticks are read as UTC. The cast
        // truncates fractional seconds.
        return (long)(time - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    /// <summary>
    /// Minimal scanner over the payload text. It finds the field name wrapped in the same resource
    /// string on each side, then the first colon after it.
    /// </summary>
    private static string ReadField(string json, string field)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }
        int nameIndex = json.IndexOf(ResourceStrings.fqv(-1226092319) + field + ResourceStrings.fqv(-1226092319), StringComparison.Ordinal);
        if (nameIndex < 0)
        {
            return null;
        }
        int colonIndex = json.IndexOf(':', nameIndex);
        if (colonIndex < 0)
        {
            return null;
        }
        int start = colonIndex + 1;
        // Skips spaces only. Other whitespace before an unquoted value is removed by the final
        // Trim.
        while (start < json.Length && json[start] == ' ')
        {
            start++;
        }
        if (start >= json.Length)
        {
            return null;
        }
        // A quoted value runs to the next double quote and is returned without the quotes.
        if (json[start] == '"')
        {
            int closing = json.IndexOf('"', start + 1);
            if (closing >= 0)
            {
                return json.Substring(start + 1, closing - start - 1);
            }
            return null;
        }
        // An unquoted value runs to the next ',' or '}' and is trimmed, so ":  42 }" yields "42".
        int end = start;
        while (end < json.Length && json[end] != ',' && json[end] != '}')
        {
            end++;
        }
        return json.Substring(start, end - start).Trim();
    }
}
