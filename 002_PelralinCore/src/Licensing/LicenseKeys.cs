/*
 * Maps key IDs to key bytes decoded from Base64 when the class is first used. An invalid string
 * would make that type initialisation throw.
 */
namespace Pelralin.Core.Licensing
{
    using System;
    using System.Collections.Generic;

    /// <summary>Versioned license verification key(s).</summary>
    public static class LicenseKeys
    {
        public static readonly Dictionary<string, byte[]> Public = new Dictionary<string, byte[]>
        {
            { "P1", Convert.FromBase64String("RUNTMSAAAAC9CGkha4S6uCIuVLKPCbR/QAS1/PtpbbE7nLeQfbXcbhgMUvfiJJj/4CPIEp61ypwU0mR8/bRgWAAPUpud0ExV") },
        };
    }
}
