/*
 * Holds the manifest location, a map from key ID to key bytes decoded from Base64 at type
 * initialisation, and an array of revoked key IDs. The revoked array is empty here.
 */
namespace Pelralin.Core.Updates
{
    using System;
    using System.Collections.Generic;

    public static class UpdateKeys
    {
        public const string ManifestUrl = "https://updates.example/manifest.txt";

        public static readonly Dictionary<string, byte[]> Public = new Dictionary<string, byte[]>
        {
            { "U1", Convert.FromBase64String("RUNTMSAAAACQTXb/Sy+O2IhW8VaIWHPGyk8UD20v8p32U6DiWZLLmC1/TfEwymSU5epu11GAE6R1JAdg5i5GiPLoHn4wpOVv") },
            { "U2", Convert.FromBase64String("RUNTMSAAAACb8fC0jd8g3wzvaLEHc8Ubp5RPVi9h/1mIJY0vejF3PZZi5U6CWTRUQyvWOaZbBvYPNxaZD7JPlBAFWMTCNpF9") },
        };

        /// <summary>Key IDs that may no longer sign manifests. Stays an array even when empty.</summary>
        public static readonly string[] Revoked = new string[] { };
    }
}
