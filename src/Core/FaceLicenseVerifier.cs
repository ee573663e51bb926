/*
 * Checks a licence token in two stages. VerifyToken splits the token at its single dot, decodes
 * the base64url payload JSON through JsonUtility, checks the algorithm and key id, and verifies an
 * RSA SHA-256 PKCS#1 signature with the embedded public key. Only after that does ValidatePayload
 * check the schema version, product, application identifier and the issue-to-expiry window against
 * UTC now. Every failure is thrown as a FaceLicenseException whose status names the check that
 * failed.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Evtebex.SIM1.Face.Core
{
    /// <summary>
    /// 授权令牌校验：base64url(payload JSON) + "." + base64url(RS256 签名)。
    /// 内嵌公钥仅为占位，发布前替换为厂商自己的公钥。
    /// </summary>
    public static class FaceLicenseVerifier
    {
        public const string Algorithm = "RS256";
        public const string KeyId = "si-m1_face-2026";
        public const string ProductId = "si-m1_face";

        private const string PublicKeyModulus =
            "lFb8UuTnyWDrsGrsEw2jevA8kk9EbogirscRi4uj7zCj1G1zud9kJTVPhmNvEG/4Bt3Byi4HDh966MTR1TqYqCfmLbTlAGh04PdRimTR8/P6d7K6Qs5HFB5YfT8piIXmxlNrsYJSbmHQWwcv+JT7lFoJgUIZnW2rlotV59xz50xiijlFHpqn8a3Yg5cVna7BBTUjKn7EjYkvBiRnr4rXJoyLkuz6UPKyC/Eq7Gcn6gF1q9TP5LQpdloKITWHY3PJdfrqIOYQEr7c2N3wvXb2LmqlPqGBUoTQBwGwArgL4S7U04KAt4FpCxdOfXeEbhLBGMvY1OqSVWRmVk6Wr9K0VQ==";
        private const string PublicKeyExponent = "AQAB";

        /// <summary>
        /// The first format accepts an ISO 8601 time with up to seven fraction digits and an
        /// optional offset. The second accepts a bare date. AssumeUniversal reads values without an
        /// offset as UTC, so an expireAt of "2027-01-01" ends the licence at midnight UTC at the
        /// start of that day.
        /// </summary>
        private static readonly string[] s_dateFormats = { "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd" };

        public static FaceLicensePayload VerifyToken(string token)
        {
            // A null token becomes an empty string and splits into one part. A token with extra
            // dots splits into more than two parts. Both are rejected as InvalidFormat.
            string[] parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                throw new FaceLicenseException(FaceLicenseStatus.InvalidFormat, "授权文件格式无效");
            }

            FaceLicensePayload payload;
            byte[] signature;
            try
            {
                payload = JsonUtility.FromJson<FaceLicensePayload>(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
                signature = FromBase64Url(parts[1]);
            }
            catch (Exception ex)
            {
                throw new FaceLicenseException(FaceLicenseStatus.InvalidFormat, "授权文件无法解析: " + ex.Message);
            }

            if (payload == null)
            {
                throw new FaceLicenseException(FaceLicenseStatus.InvalidFormat, "授权文件内容为空");
            }

            // These fields are read from the payload before its signature has been checked. A
            // mismatch is reported as InvalidSignature rather than InvalidFormat.
            if (payload.algorithm != Algorithm || payload.keyId != KeyId)
            {
                throw new FaceLicenseException(FaceLicenseStatus.InvalidSignature, "授权签名算法或密钥不匹配");
            }

            using (RSA rsa = CreatePublicKey())
            {
                // The signature covers the base64url text of the first part exactly as it appears
                // in the token, not the decoded JSON. Re-encoding an equivalent payload therefore
                // fails verification.
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    throw new FaceLicenseException(FaceLicenseStatus.InvalidSignature, "授权签名无效");
                }
            }

            ValidatePayload(payload);
            return payload;
        }

        public static void ValidatePayload(FaceLicensePayload payload)
        {
            // Only schema version 1 is accepted. A missing field deserialises to 0 and is rejected
            // here.
            if (payload == null || payload.schemaVersion != 1)
            {
                throw new FaceLicenseException(FaceLicenseStatus.InvalidFormat, "授权文件版本无效");
            }

            if (payload.productId != ProductId)
            {
                throw new FaceLicenseException(FaceLicenseStatus.ProductMismatch, "授权产品不匹配: " + payload.productId);
            }

            // This is an exact, case-sensitive comparison with the running application's
            // identifier.
            if (payload.identifier != Application.identifier)
            {
                throw new FaceLicenseException(FaceLicenseStatus.BindingMismatch, "授权绑定的应用标识不匹配: " + payload.identifier);
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The window is inclusive: a time equal to issuedAt or to expireAt passes. An
            // unparsable date throws InvalidFormat from ParseDate, not NotYetValid or Expired.
            if (now < ParseDate(payload.issuedAt))
            {
                throw new FaceLicenseException(FaceLicenseStatus.NotYetValid, "授权尚未生效: " + payload.issuedAt);
            }

            if (now > ParseDate(payload.expireAt))
            {
                throw new FaceLicenseException(FaceLicenseStatus.Expired, "授权已过期: " + payload.expireAt);
            }
        }

        private static DateTimeOffset ParseDate(string value)
        {
            if (!DateTimeOffset.TryParseExact(value, s_dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset date))
            {
                throw new FaceLicenseException(FaceLicenseStatus.InvalidFormat, "授权日期格式无效: " + value);
            }

            return date;
        }

        private static RSA CreatePublicKey()
        {
            RSA rsa = RSA.Create();
            try
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(PublicKeyModulus),
                    Exponent = Convert.FromBase64String(PublicKeyExponent),
                });
                return rsa;
            }
            catch (Exception ex)
            {
                // The caller never receives the object when the import fails, so it is disposed
                // here.
                rsa.Dispose();
                throw new FaceLicenseException(FaceLicenseStatus.PublicKeyInvalid, "授权公钥无效: " + ex.Message);
            }
        }

        private static byte[] FromBase64Url(string value)
        {
            string base64 = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops. A length of 10 gives (4 - 2) % 4 = 2 '='
            // characters, and a length of 12 gives (4 - 0) % 4 = 0.
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
