/*
 * Defines the text form of a licence. BuildPayload writes a four-field record
 * "LTSP1|name|issued|expiry" and TryParsePayload reads it back into a LicenseInfo. Encode and
 * TryDecode wrap the raw payload and signature bytes as "LTSP1-" + Base64 + "." + Base64. None of
 * these methods checks a signature; LicenseVerifier calls TryDecode, checks the signature, then
 * decodes the payload as UTF-8 and calls TryParsePayload. A missing expiry is written as PERPETUAL
 * and read back as null, which IsExpired treats as never expiring.
 */
using System;

namespace SpellChecker.Licensing
{
    /// <summary>Licencijos turinio (mokėjo vardas + galiojimo data) užkodavimas į tekstą.</summary>
    public static class LicenseCodec
    {
        public const string Prefix = "LTSP1-";
        public const string PayloadMagic = "LTSP1";
        public const string Perpetual = "PERPETUAL";
        private const string DateFormat = "yyyy-MM-dd";

        public static string BuildPayload(string licensee, DateTime issuedUtc, DateTime? expiryUtc)
        {
            // Pipes in the name become slashes so the name cannot add a field. For example "A|B "
            // becomes "A/B", which keeps the split in TryParsePayload at exactly four parts.
            string name = (licensee ?? "").Replace("|", "/").Trim();
            // Only the date part is written, so any time of day is dropped.
            string expiryText = expiryUtc.HasValue ? expiryUtc.Value.ToString(DateFormat) : Perpetual;
            return PayloadMagic + "|" + name + "|" + issuedUtc.ToString(DateFormat) + "|" + expiryText;
        }

        public static bool TryParsePayload(string payload, out LicenseInfo info)
        {
            info = null;
            if (string.IsNullOrEmpty(payload))
            {
                return false;
            }

            // Exactly four fields and the exact case-sensitive magic are required; anything else
            // is rejected.
            string[] parts = payload.Split('|');
            if (parts.Length != 4 || !string.Equals(parts[0], PayloadMagic, StringComparison.Ordinal))
            {
                return false;
            }

            DateTime issuedUtc;
            // AssumeUniversal together with AdjustToUniversal gives a DateTime of kind Utc at
            // midnight of the parsed day. A text in any other shape, such as one with a time part,
            // fails.
            if (!DateTime.TryParseExact(parts[2], DateFormat, null,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out issuedUtc))
            {
                return false;
            }

            DateTime? expiry = null;
            // PERPETUAL is matched here ignoring case, although BuildPayload always writes it in
            // upper case.
            if (!string.Equals(parts[3], Perpetual, StringComparison.OrdinalIgnoreCase))
            {
                DateTime parsed;
                if (!DateTime.TryParseExact(parts[3], DateFormat, null,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out parsed))
                {
                    return false;
                }
                expiry = parsed;
            }

            // The licensee field is taken as it stands, with no trimming on this side.
            info = new LicenseInfo
            {
                Licensee = parts[1],
                IssuedUtc = issuedUtc,
                ExpiryUtc = expiry
            };
            return true;
        }

        public static string Encode(byte[] payloadBytes, byte[] signatureBytes)
        {
            // Standard Base64 uses letters, digits, '+', '/' and '=' but never '.', so the dot
            // cleanly separates the two parts.
            return Prefix + Convert.ToBase64String(payloadBytes) + "." + Convert.ToBase64String(signatureBytes);
        }

        public static bool TryDecode(string licenseKeyText, out byte[] payloadBytes, out byte[] signatureBytes)
        {
            payloadBytes = null;
            signatureBytes = null;
            if (string.IsNullOrWhiteSpace(licenseKeyText))
            {
                return false;
            }

            // Every whitespace character, including line breaks in a pasted key, is removed before
            // parsing.
            string clean = new string(System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(licenseKeyText, c => !char.IsWhiteSpace(c))));
            // The prefix is optional and matched ignoring case, so a bare "payload.signature" text
            // is also accepted.
            if (clean.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Substring(Prefix.Length);
            }

            int dot = clean.IndexOf('.');
            // IndexOf finds the first dot. A dot at index 0 (empty payload), a dot at the end
            // (empty signature) or no dot at all is rejected.
            if (dot <= 0 || dot >= clean.Length - 1)
            {
                return false;
            }

            // FromBase64String throws on invalid Base64, and the catch turns that into false. If
            // only the signature part fails, payloadBytes has already been assigned when false is
            // returned.
            try
            {
                payloadBytes = Convert.FromBase64String(clean.Substring(0, dot));
                signatureBytes = Convert.FromBase64String(clean.Substring(dot + 1));
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Plain data holder filled by TryParsePayload; a null ExpiryUtc means the licence does not
    /// expire.
    /// </summary>
    public sealed class LicenseInfo
    {
        public string Licensee { get; set; }
        public DateTime IssuedUtc { get; set; }
        public DateTime? ExpiryUtc { get; set; }

        /// <summary>Ar licencija pasibaigusi (tikrinama pagal datą, be laiko juostos niuansų).</summary>
        public bool IsExpired(DateTime nowUtc)
        {
            if (!ExpiryUtc.HasValue)
            {
                return false;
            }
            // Only calendar days are compared. With expiry day D, any time on D is still valid,
            // and the licence counts as expired from D+1.
            return nowUtc.Date > ExpiryUtc.Value.Date;
        }
    }
}
