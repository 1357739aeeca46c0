using CERTENROLLLib;
using X509KeyUsageFlags = CERTENROLLLib.X509KeyUsageFlags;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WalkMateService
{
    /// <summary>
    /// Класс для управления сертификатами TLS с помощью системных средств.
    /// </summary>
    public static class CertEnroll
    {
        public static X509Certificate2 SSLRootCert(String CanonicalName, StoreName StoreName, StoreLocation StoreLocation)
        {
            // Анализирует состояние репозитория сертификатов.
            X509Store st = new X509Store(StoreName, StoreLocation);
            try
            {
                st.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 a in st.Certificates)
                {
                    // Ищет корневой сертификат с указанным каноническим именем.
                    Boolean found = false;
                    // Имя сертификата.
                    if (!a.HasPrivateKey || a.GetNameInfo(X509NameType.SimpleName, false) != CanonicalName) continue;
                    // Назначение сертификата (применяется для TLS сервера и TLS клиента).
                    foreach (X509Extension e in a.Extensions)
                    {
                        // Only the first enhanced key usage extension is checked; the certificate
                        // matches only if it lists both TLS server and TLS client usage.
                        if (!(e is X509EnhancedKeyUsageExtension)) continue;
                        Boolean server = false;
                        Boolean client = false;
                        foreach (System.Security.Cryptography.Oid k in ((X509EnhancedKeyUsageExtension)e).EnhancedKeyUsages)
                        {
                            if (k.Value == "1.3.6.1.5.5.7.3.1") server = true;
                            if (k.Value == "1.3.6.1.5.5.7.3.2") client = true;
                            if (server & client)
                            {
                                found = true;
                                break;
                            }
                        }
                        break;
                    }
                    if (found) return a;
                }
            }
            finally { st.Close(); }
            return null;
        }
        public static X509Certificate2 EnrollSSLRootCert(String CanonicalName, String FriendlyName, String[] HostNames, System.Net.IPAddress[] IPs)
        {
            // Создаёт отличительное имя субъекта.
            CX500DistinguishedName d = new CX500DistinguishedName();
            // The name is inserted as is, so commas or equals signs in it change the parsed
            // subject.
            d.Encode("CN=" + CanonicalName, X500NameFlags.XCN_CERT_NAME_STR_NONE);    // Задаёт имя.
            // Создание закрытого ключа выполняется перед сертификата. В противном случае сертификат будет иметь общедоступный, но не закрытый, ключ.
            CX509PrivateKey pk = new CX509PrivateKey();     // Создаёт закрытый ключ для последующего использования.
            pk.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
            // The key lives in the machine store, so a service account can use it without a user
            // profile.
            pk.MachineContext = true;
            pk.Length = 4096;
            pk.KeySpec = X509KeySpec.XCN_AT_SIGNATURE;
            pk.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
            pk.Create();
            // Создание сертификата.
            // Задание общих настроек (метод хэширования и сигнатуры).
            CObjectId hashobj = new CObjectId();
            hashobj.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID, ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY, AlgorithmFlags.AlgorithmFlagsNone, "SHA512");
            // Создаёт дополнительные расширения.
            CX509ExtensionBasicConstraints bc = new CX509ExtensionBasicConstraints();       // Ограничения сертификата.
            // Marks the certificate as a CA with a path length limit of 2.
            bc.InitializeEncode(true, 2);                                                   // Может ли сертификат подписывать другие сертификаты.
            CX509ExtensionKeyUsage ku = new CX509ExtensionKeyUsage();                       // Назначения использования ключа.
            ku.InitializeEncode(X509KeyUsageFlags.XCN_CERT_KEY_AGREEMENT_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_KEY_CERT_SIGN_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_CRL_SIGN_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE);
            CObjectIds oi = new CObjectIds();           // Список объектных идентификаторов для расширенного назначения.
            CObjectId oi1 = new CObjectId();            // Объектный идентификатор для расширенного назначения сертификата: Идентификация сервера (TLS).
            oi1.InitializeFromValue("1.3.6.1.5.5.7.3.1");
            oi.Add(oi1);
            CObjectId oi2 = new CObjectId();            // Объектный идентификатор для расширенного назначения сертификата: Идентификация клиента (TLS).
            oi2.InitializeFromValue("1.3.6.1.5.5.7.3.2");
            oi.Add(oi2);
            CX509ExtensionEnhancedKeyUsage eku = new CX509ExtensionEnhancedKeyUsage();      // Расширенное назначения ключа.
            eku.InitializeEncode(oi);
            CAlternativeNames an = new CAlternativeNames();         // Список альтернативных имён.
            foreach (String u in HostNames)
            {
                // Альтернативное имя DNS.
                CAlternativeName anu = new CAlternativeName();
                anu.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, u);
                an.Add(anu);
            }
            foreach (System.Net.IPAddress ip in IPs)
            {
                // Альтернативное имя IP.
                CAlternativeName ani = new CAlternativeName();
                // Raw address bytes are passed base64-encoded, as the encoding argument declares;
                // this works for IPv4 and IPv6 alike.
                ani.InitializeFromRawData(AlternativeNameType.XCN_CERT_ALT_NAME_IP_ADDRESS, EncodingType.XCN_CRYPT_STRING_BASE64, Convert.ToBase64String(ip.GetAddressBytes()));
                an.Add(ani);
            }
            CX509ExtensionAlternativeNames ane = new CX509ExtensionAlternativeNames();      // Расширение альтернативных имён.
            ane.InitializeEncode(an);
            // Инициализация сертификата.
            CX509CertificateRequestCertificate cert = new CX509CertificateRequestCertificate();
            cert.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, pk, "");
            cert.Subject = d;
            cert.Issuer = d;
            // Validity starts a day back so clocks running slightly behind still accept it; it
            // lasts one year.
            cert.NotBefore = DateTime.Now.AddDays(-1);
            cert.NotAfter = cert.NotBefore.AddYears(1);
            cert.X509Extensions.Add((CX509Extension)bc);
            cert.X509Extensions.Add((CX509Extension)ku);
            cert.X509Extensions.Add((CX509Extension)eku);
            cert.X509Extensions.Add((CX509Extension)ane);
            cert.HashAlgorithm = hashobj;
            cert.Encode();
            // Регистрация сертификата.
            CX509Enrollment en = new CX509Enrollment();
            en.InitializeFromRequest(cert);
            en.CertificateFriendlyName = FriendlyName;
            String cs = en.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            // Installing the response adds the self-signed certificate to the machine personal
            // store; untrusted must be allowed because no authority issued it.
            en.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedCertificate, cs, EncodingType.XCN_CRYPT_STRING_BASE64, "");
            // The PFX is kept in the service settings so it can be reloaded later, protected with
            // DPAPI for the service's account: the settings alone do not give the private key.
            String p12 = en.CreatePFX("", PFXExportOptions.PFXExportChainWithRoot, EncodingType.XCN_CRYPT_STRING_BASE64);
            // Таким образом, сертификат регистрируется локально и без участия удостоверяющего центра.
            WMService.WriteServiceSetting("PFX", Convert.ToBase64String(ProtectedData.Protect(Convert.FromBase64String(p12), null, DataProtectionScope.CurrentUser)));
            X509Certificate2 c = new X509Certificate2(Convert.FromBase64String(p12), "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            // Устанавливает сертификат как корневой (локального компьютера, а не текущего пользователя, так как для зарегистрированной службы LocalService не будет списка корневых сертификатов при монопользовательской регистрации.
            X509Store ts = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                ts.Open(OpenFlags.ReadWrite);
                X509Certificate2Collection tc = new X509Certificate2Collection();   // Дополнительный список для удаления старых копий.
                // Any earlier certificate with the same name is removed from the trusted roots
                // first, so only one copy stays trusted.
                foreach (X509Certificate2 old in ts.Certificates)
                {
                    // Находит предыдущие версии этого же сертификата.
                    if (old.GetNameInfo(X509NameType.SimpleName, false) != CanonicalName) continue;
                    tc.Add(old);
                }
                ts.RemoveRange(tc);
                ts.Add(c);
            }
            finally { ts.Close(); }
            X509Store tts = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                // Удаляет сертификат из списка личных сертификатов локального компьютера.
                tts.Open(OpenFlags.ReadWrite);
                // The copy placed in the personal store by installation is removed, leaving the
                // certificate only among trusted roots while the key stays persisted through
                // PersistKeySet.
                tts.Remove(c);
            }
            finally { tts.Close(); }
            return c;
        }
    }
}
