/*
 * Checks a licence key from start to finish. TryDecode splits the text into payload and signature
 * bytes. The signature is then checked against each RSA public key in TrustedPublicKeysXml with
 * SHA-256, and the payload is read as UTF-8 and parsed only after one key accepts it. Results come
 * back as a bool, the parsed LicenseInfo and an error string given in Lithuanian and English
 * wording. An expired licence still hands back its info.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SpellChecker.Licensing
{
    public static class LicenseVerifier
    {
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>xTWpqniWFn6nlAiR2FjdE4INS83XEuBgKPuJnPdoBTyv/A89zHDZtNb9US4aP8i9SbGdF31be24fIzUGUc3r5WrEf1TNPuWxjQgJkmAH5XVJx8+e/anVkDOEBnR6nBs6UIvJNBaQlRPnWFszEbBm5WU/DiP3YiVq1h8zbtIUozSTwORFQzJ2hg3a5VXLB/rmOs4J9ZF2DsRe/hH1e6svHWdS9BKI2c/h1RgZBp45F2Es/MzwO6dSkfoWyLNti12PWTOAPUtLgnGFjt0ZEuekeVQ0OyGelY5Q8rxgH9GKJidZ8LoUJb5cJMeo5BXsQsiv6UJJJ7kk+leXJUWXLc/+ZQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Viešieji RSA raktai (tik parašo tikrinimui).
        /// </summary>
        public static readonly string[] TrustedPublicKeysXml = {
            "<RSAKeyValue><Modulus>xTWpqniWFn6nlAiR2FjdE4INS83XEuBgKPuJnPdoBTyv/A89zHDZtNb9US4aP8i9SbGdF31be24fIzUGUc3r5WrEf1TNPuWxjQgJkmAH5XVJx8+e/anVkDOEBnR6nBs6UIvJNBaQlRPnWFszEbBm5WU/DiP3YiVq1h8zbtIUozSTwORFQzJ2hg3a5VXLB/rmOs4J9ZF2DsRe/hH1e6svHWdS9BKI2c/h1RgZBp45F2Es/MzwO6dSkfoWyLNti12PWTOAPUtLgnGFjt0ZEuekeVQ0OyGelY5Q8rxgH9GKJidZ8LoUJb5cJMeo5BXsQsiv6UJJJ7kk+leXJUWXLc/+ZQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
            "<RSAKeyValue><Modulus>t1Wpki0NOA/zSEllKNcQqHvX1rB6OCDGYDnjucKvn7nnb6hylhEzEUW7OJlHFCxV7RTIbsY1JtOOrfE6Xe7405jtktuLvMKX/mOUqzDzFLjHV2BAZ+o18aw9UPdJgaJdm3IPctJy63QLp9WViu1I2x7z/Fz+vAVek28nzt65hRefZO7r+SSSzGL8exepc1xZBMbr/ByHwIpVQRU5znWDHteWTK0L4P9qc7rDDvx3/6LGlXk6H5FCTwkBbVcNfpGo1jYfpB9mkAFW5ixaLsxzAebHDNhGvkI4RgrN1qjBg+a8e/JeKlwa7pJ+K+h+Hq5NCuKrKasj1VRKTqgLzkmTtQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
        };

        /// <summary>
        /// Tikrina rakto parašą ir galiojimo datą. Saugu ir klaidoms – visada grąžina rezultatą.
        /// </summary>
        public static bool TryVerify(string licenseKeyText, out LicenseInfo info, out string error)
        {
            // Both outputs are reset first so that every return path leaves them defined.
            info = null;
            error = null;

            byte[] payloadBytes;
            byte[] signatureBytes;
            if (!LicenseCodec.TryDecode(licenseKeyText, out payloadBytes, out signatureBytes))
            {
                error = UiText.T("Netinkamas licencijos rakto formatas.", "Invalid licence key format.");
                return false;
            }

            // A key passes when any listed public key verifies it, so keys signed by more than one
            // signing key are accepted. Blank list entries are skipped.
            bool signatureValid = false;
            try
            {
                foreach (string trustedXml in TrustedPublicKeysXml)
                {
                    if (string.IsNullOrWhiteSpace(trustedXml))
                    {
                        continue;
                    }

                    // A fresh provider is created for each key and disposed by the using block.
                    // The XML holds only a modulus and an exponent, so the provider can verify but
                    // not sign.
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(trustedXml);
                        // VerifyData hashes the payload bytes with SHA-256 and checks a PKCS#1
                        // v1.5 signature. A false result only moves the loop on to the next key.
                        if (rsa.VerifyData(payloadBytes, "SHA256", signatureBytes))
                        {
                            signatureValid = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from malformed key XML or from the provider ends the whole check at
                // once with its message appended; the remaining keys are not tried.
                error = UiText.T("Nepavyko patikrinti rakto parašo: ", "Could not verify the key signature: ") + ex.Message;
                return false;
            }

            if (!signatureValid)
            {
                error = UiText.T("Licencijos raktas negalioja (neteisingas parašas).", "The licence key is not valid (bad signature).");
                return false;
            }

            // The payload is decoded and parsed only after the signature matched, so the fields
            // come from the signed bytes.
            string payloadText = Encoding.UTF8.GetString(payloadBytes);
            LicenseInfo parsed;
            if (!LicenseCodec.TryParsePayload(payloadText, out parsed))
            {
                error = UiText.T("Licencijos raktas pažeistas (nepavyko perskaityti turinio).", "The licence key is damaged (its content could not be read).");
                return false;
            }

            // Expiry is compared with the current UTC day through IsExpired.
            if (parsed.IsExpired(DateTime.UtcNow))
            {
                error = UiText.T("Licencijos raktas nebegalioja (baigėsi ", "The licence key has expired (expired on ") + parsed.ExpiryUtc.Value.ToString("yyyy-MM-dd") + ").";
                // info is filled even on this failure path so the caller can still show the
                // licensee and the expiry day.
                info = parsed;
                return false;
            }

            info = parsed;
            return true;
        }
    }
}
