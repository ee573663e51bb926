/*
 * Plain data holder for a face-module license: ids, product and customer names, versions, feature
 * list, issue and expiry times, and a nonce.
 */
using System;

namespace Evtebex.SIM1.Face.Core
{
    /// <summary>
    /// Public fields with [Serializable] let field-based serializers read and write it; absent
    /// values stay null or zero.
    /// </summary>
    [Serializable]
    public sealed class FaceLicensePayload
    {
        public int schemaVersion;
        public string algorithm;
        public string keyId;
        public string licenseId;
        public string productId;
        public string customerId;
        public string identifier;
        public string companyName;
        public string productName;
        public string version;
        public string unityVersion;
        public string[] features;
        public string issuedAt;
        public string expireAt;
        public string nonce;
    }
}
