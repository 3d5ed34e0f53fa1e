using System;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Pelralin.Core.Zatca
{
    /// <summary>مفتاح وحدة الفوترة: ECDSA على المنحنى secp256k1 (بمكتبة BouncyCastle، فلا ECDSA في Mono).</summary>
    public sealed class EgsKey : IDisposable
    {
        static readonly DerObjectIdentifier Curve = SecObjectIdentifiers.SecP256k1;
        ECPrivateKeyParameters _priv;
        ECPublicKeyParameters _pub;

        EgsKey(ECPrivateKeyParameters priv)
        {
            _priv = priv;
            _pub = new ECPublicKeyParameters("EC", priv.Parameters.G.Multiply(priv.D).Normalize(), Curve);
        }

        public static EgsKey Generate()
        {
            var g = new ECKeyPairGenerator("EC");
            g.Init(new ECKeyGenerationParameters(Curve, new SecureRandom()));
            return new EgsKey((ECPrivateKeyParameters)g.GenerateKeyPair().Private);
        }

        /// <summary>من مفتاح SEC1 (EC PRIVATE KEY) بترميز base64، بغلاف PEM أو بدونه.</summary>
        public static EgsKey FromSec1Base64(string b64)
        {
            ECPrivateKeyStructure s = ECPrivateKeyStructure.GetInstance(Asn1Object.FromByteArray(Convert.FromBase64String(StripPem(b64))));
            return new EgsKey(new ECPrivateKeyParameters("EC", s.GetKey(), Curve));
        }

        public byte[] ToSec1()
        {
            return PrivateKeyInfoFactory.CreatePrivateKeyInfo(_priv).ParsePrivateKey().GetEncoded();
        }

        /// <summary>SubjectPublicKeyInfo بترميز DER.</summary>
        public byte[] PublicKeyInfo() { return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_pub).GetEncoded(); }

        /// <summary>النقطة العمومية غير المضغوطة (04|X|Y) كما في BIT STRING الشهادة.</summary>
        public byte[] PublicPoint() { return _pub.Q.GetEncoded(false); }

        /// <summary>توقيع SHA-256 مع ECDSA، بترميز DER.</summary>
        public byte[] Sign(byte[] data)
        {
            ISigner s = SignerUtilities.GetSigner("SHA-256withECDSA");
            s.Init(true, new ParametersWithRandom(_priv, new SecureRandom()));
            s.BlockUpdate(data, 0, data.Length);
            return s.GenerateSignature();
        }

        /// <summary>يحذف سطور BEGIN/END والفراغات فيبقى نص base64 وحده.</summary>
        public static string StripPem(string pem)
        {
            return new string(string.Join("\n", (pem ?? "").Split('\n').Where(l => !l.StartsWith("-----", StringComparison.Ordinal)))
                .Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        public void Dispose() { _priv = null; _pub = null; }
    }
}
