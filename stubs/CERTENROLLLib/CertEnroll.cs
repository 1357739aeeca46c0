// Stand-in for CERTENROLLLib, Windows' certificate enrollment COM API, with the members the
// service's CertEnroll calls. It makes a real self-signed certificate with the requested key,
// validity and extensions (BouncyCastle does the cryptography), installs it in the machine's
// personal store as InstallResponse does, and exports a PKCS#12 that Mono's TLS can import
// (keys and certificates under PBE-SHA1-3DES, SHA-1 MAC).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CERTENROLLLib
{
    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE = 0 }
    public enum X509KeySpec { XCN_AT_SIGNATURE = 2 }
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1 }
    public enum ObjectIdGroupId { XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1 }
    public enum ObjectIdPublicKeyFlags { XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0 }
    public enum AlgorithmFlags { AlgorithmFlagsNone = 0 }
    public enum AlternativeNameType { XCN_CERT_ALT_NAME_DNS_NAME = 3, XCN_CERT_ALT_NAME_IP_ADDRESS = 8 }
    public enum EncodingType { XCN_CRYPT_STRING_BASE64 = 1 }
    public enum X509CertificateEnrollmentContext { ContextMachine = 2 }
    public enum InstallResponseRestrictionFlags { AllowUntrustedCertificate = 2 }
    public enum PFXExportOptions { PFXExportEEOnly = 0, PFXExportChainWithRoot = 2 }

    [Flags]
    public enum X509KeyUsageFlags
    {
        XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE = 0x80,
        XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE = 0x20,
        XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE = 0x10,
        XCN_CERT_KEY_AGREEMENT_KEY_USAGE = 0x08,
        XCN_CERT_KEY_CERT_SIGN_KEY_USAGE = 0x04,
        XCN_CERT_CRL_SIGN_KEY_USAGE = 0x02
    }

    public class CX500DistinguishedName
    {
        internal X509Name Name;

        public void Encode(string strEncodedName, X500NameFlags encodingFlags)
        {
            Name = new X509Name(strEncodedName);
        }
    }

    public class CX509PrivateKey
    {
        internal AsymmetricCipherKeyPair Pair;
        public string ProviderName { get; set; }
        public bool MachineContext { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }

        /// <summary>
        /// Unlike CertEnroll, which creates the key in the named provider with the given key spec,
        /// machine context and export policy, this only generates an RSA pair of Length bits in
        /// memory; those properties are ignored.
        /// </summary>
        public void Create()
        {
            var g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(new SecureRandom(), Length));
            Pair = g.GenerateKeyPair();
        }
    }

    public class CObjectId
    {
        internal string Value;

        /// <summary>
        /// Keeps the algorithm name itself, whereas CertEnroll looks up its OID; Encode then
        /// appends WITHRSA to this name to choose the signature.
        /// </summary>
        public void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags, AlgorithmFlags algFlags, string strAlgorithmName)
        {
            Value = strAlgorithmName;
        }

        public void InitializeFromValue(string strValue)
        {
            Value = strValue;
        }
    }

    public class CObjectIds : List<CObjectId> { }

    public class CAlternativeName
    {
        internal GeneralName Name;

        public void InitializeFromString(AlternativeNameType type, string strValue)
        {
            Name = new GeneralName(type == AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME ? GeneralName.DnsName : GeneralName.IPAddress, strValue);
        }

        public void InitializeFromRawData(AlternativeNameType type, EncodingType encoding, string strRawData)
        {
            byte[] raw = Convert.FromBase64String(strRawData);
            Name = type == AlternativeNameType.XCN_CERT_ALT_NAME_IP_ADDRESS
                ? new GeneralName(GeneralName.IPAddress, new DerOctetString(raw))
                : new GeneralName(GeneralName.DnsName, System.Text.Encoding.ASCII.GetString(raw));
        }
    }

    public class CAlternativeNames : List<CAlternativeName> { }

    public class CX509Extension
    {
        internal DerObjectIdentifier Oid;
        internal bool Critical;
        internal Asn1Encodable Value;
    }

    public class CX509Extensions : List<CX509Extension> { }

    public class CX509ExtensionBasicConstraints : CX509Extension
    {
        public void InitializeEncode(bool IsCA, int PathLenConstraint)
        {
            Oid = X509Extensions.BasicConstraints;
            Critical = true;
            Value = IsCA ? new BasicConstraints(PathLenConstraint) : new BasicConstraints(false);
        }
    }

    public class CX509ExtensionKeyUsage : CX509Extension
    {
        public void InitializeEncode(X509KeyUsageFlags UsageFlags)
        {
            Oid = X509Extensions.KeyUsage;
            Critical = true;
            Value = new KeyUsage((int)UsageFlags);
        }
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds pValue)
        {
            Oid = X509Extensions.ExtendedKeyUsage;
            Value = new ExtendedKeyUsage(pValue.ConvertAll(o => new DerObjectIdentifier(o.Value)));
        }
    }

    public class CX509ExtensionAlternativeNames : CX509Extension
    {
        public void InitializeEncode(CAlternativeNames pValue)
        {
            Oid = X509Extensions.SubjectAlternativeName;
            Value = new GeneralNames(pValue.ConvertAll(n => n.Name).ToArray());
        }
    }

    public class CX509CertificateRequestCertificate
    {
        internal CX509PrivateKey Key;
        internal Org.BouncyCastle.X509.X509Certificate Certificate;
        public CX500DistinguishedName Subject { get; set; }
        public CX500DistinguishedName Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public CObjectId HashAlgorithm { get; set; }
        public CX509Extensions X509Extensions { get; private set; }

        public CX509CertificateRequestCertificate()
        {
            X509Extensions = new CX509Extensions();
        }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey, string strTemplateName)
        {
            Key = pPrivateKey;
        }

        /// <summary>Signs the certificate with its own key.</summary>
        public void Encode()
        {
            var g = new X509V3CertificateGenerator();
            g.SetSerialNumber(BigInteger.ProbablePrime(120, new SecureRandom()));
            g.SetSubjectDN(Subject.Name);
            g.SetIssuerDN(Issuer.Name);
            g.SetNotBefore(NotBefore.ToUniversalTime());
            g.SetNotAfter(NotAfter.ToUniversalTime());
            g.SetPublicKey(Key.Pair.Public);
            foreach (CX509Extension e in X509Extensions)
                g.AddExtension(e.Oid, e.Critical, e.Value);
            Certificate = g.Generate(new Asn1SignatureFactory(HashAlgorithm.Value + "WITHRSA", Key.Pair.Private));
        }
    }

    public class CX509Enrollment
    {
        private CX509CertificateRequestCertificate _request;
        public string CertificateFriendlyName { get; set; }

        public void InitializeFromRequest(CX509CertificateRequestCertificate pRequest)
        {
            _request = pRequest;
        }

        public string CreateRequest(EncodingType Encoding)
        {
            return Convert.ToBase64String(_request.Certificate.GetEncoded());
        }

        /// <summary>Installs the certificate with its key in the machine's personal store.</summary>
        public void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding, string strPassword)
        {
            // Restrictions, strResponse and strPassword are ignored: the certificate comes from
            // this enrollment's own request, whereas CertEnroll installs the response it is given.
            var c = new X509Certificate2(Convert.FromBase64String(CreatePFX("", PFXExportOptions.PFXExportEEOnly, Encoding)), "",
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.MachineKeySet);
            var st = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                st.Open(OpenFlags.ReadWrite);
                st.Add(c);
            }
            finally { st.Close(); }
        }

        /// <summary>
        /// ExportOptions and Encoding are ignored, so the result is always Base64 holding just the
        /// key and its one certificate, whereas CertEnroll with PFXExportChainWithRoot adds the
        /// chain.
        /// </summary>
        public string CreatePFX(string strPassword, PFXExportOptions ExportOptions, EncodingType Encoding)
        {
            Pkcs12Store p = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .Build();
            var entry = new X509CertificateEntry(_request.Certificate);
            string alias = CertificateFriendlyName ?? "certificate";
            p.SetKeyEntry(alias, new AsymmetricKeyEntry(_request.Key.Pair.Private), new[] { entry });
            using (var ms = new MemoryStream())
            {
                p.Save(ms, strPassword.ToCharArray(), new SecureRandom());
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
