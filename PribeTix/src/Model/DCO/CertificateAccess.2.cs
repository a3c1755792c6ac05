/*
 * Finds the signing certificate, looking first in the current user's certificate store and then in
 * the local machine store. GetCertificate is the entry point. It tries GetCertificate_User and
 * falls back to GetCertificate_LocalMachine only when that returns null. If both come back empty,
 * it throws with the smart card message. Each search opens its store read-only, filters it, closes
 * it and returns null when nothing qualifies. Both searches use a check on whether the common name
 * is numeric.
 */
namespace PribeTix.Model.DCO
{
    using System;
    using System.Numerics;
    using System.Security.Cryptography.X509Certificates;

    public class CertificateAccess
    {
        private const string LogPrefix = "[CertificateAccess] ";

        public enum SignatureType
        {
            Detached,
            Enveloped,
        }

        // Shown when neither the user store nor the machine store holds a suitable certificate.
        private static readonly string ioNoCertificate = $"Für diese Aktion wird die SmartCard benötigt. Achten Sie bitte darauf, dass das Smartcard-Symbol in der Icon-Leiste grün ist und geben Sie die korrekte PIN ein!";

        // Error occured when multiple certificates exists
        private static readonly string ioNoCertificate_mehrereZertifikate = $"Mehr als ein geeignetes DATEV Zertifikat im Zertifkatsspeicher gefunden.";

        // Is used when GetCertificate_User couldn't find a certificate
        private static readonly string ioNoCertificate_keinBenutzerZertifikat = $"Kein geeignetes DATEV Zertifikat im Benutzer-Zertifkatsspeicher gefunden.";

        // Is used when GetCertificate_LocalMachine couldn't find a certificate
        private static readonly string ioNoCertificate_keinComputerZertifikat = $"Kein geeignetes DATEV Zertifikat im Computer-Zertifkatsspeicher gefunden.";

        /// <summary>
        /// Returns a suitable certificate. The logic tries to find a certificate located in [User] account storage and then in [Local Computer] storage.
        /// </summary>
        public static X509Certificate2 GetCertificate()
        {
            // Any exception is logged with its message and rethrown unchanged. This includes the
            // smart card error below and the multiple-certificate error from the user search.
            try
            {
                X509Certificate2? certificate = null;
                Logger.Details.Debug($"[CertificateAccess] Start GetCertificate");

                certificate = GetCertificate_User();

                // A user certificate, once found, always wins; the machine store is searched only
                // after the user search returns null.
                if (certificate == null)
                {
                    Logger.Details.Information(LogPrefix + ioNoCertificate_keinBenutzerZertifikat);
                    certificate = GetCertificate_LocalMachine();
                    if (certificate != null)
                    {
                        Logger.Details.Debug($"[CertificateAccess] Found machine certificate: {certificate.SerialNumber}");
                    }
                }
                else
                {
                    Logger.Details.Debug($"[CertificateAccess] Found user certificate: {certificate.SerialNumber}");
                }

                if (certificate == null)
                {
                    Logger.Details.Information(LogPrefix + ioNoCertificate_keinComputerZertifikat);
                    throw new Exception(ioNoCertificate);
                }

                Logger.Details.Debug($"[CertificateAccess] GetCertificate successfully finished");
                return certificate!;
            }
            catch (Exception e)
            {
                Logger.Details.Information($"[CertificateAccess] No certificate found: {e.Message}");
                throw;
            }
        }

        private static X509Certificate2 GetCertificate_User()
        {
            X509Certificate2? result = null;

            // Every match is counted, so a second match is reported as an error rather than
            // silently replacing the first.
            int overAllSearchCount = 0;

            X509Store certificationStore = new X509Store(StoreLocation.CurrentUser);
            certificationStore.Open(OpenFlags.ReadOnly);

            // Each Find narrows the previous result, so a certificate must pass five filters: the
            // three issuer name parts, a validity window around the current local time, and
            // digital signature key usage. validOnly: true also drops certificates that fail chain
            // validation.
            foreach (var certificate in certificationStore.Certificates
                                .Find(X509FindType.FindByIssuerName, "CA DATEV ", validOnly: true)
                                .Find(X509FindType.FindByIssuerName, "DATEV eG", validOnly: true)
                                .Find(X509FindType.FindByIssuerName, "DE", validOnly: true)
                                .Find(X509FindType.FindByTimeValid, DateTime.Now, validOnly: true)
                                .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, true))
            {
                string subject_CommonName = GetCommonName(certificate.Subject);
                string issuer_CommonName = GetCommonName(certificate.Issuer);
                // A certificate is kept when its subject CN is not numeric or its issuer CN does
                // not start with "CA DATEV D", provided its issuer also contains the organization
                // and country pair below. With several kept, result holds the last one.
                if (CheckIfCommonNameIsNumeric(subject_CommonName) == false || issuer_CommonName.StartsWith("CA DATEV D") == false)
                {
                    if (certificate.Issuer.Contains($"O=DATEV eG, C=DE"))
                    {
                        overAllSearchCount++;
                        result = certificate;
                    }
                }
            }

            // Closing comes before the multiple-match throw, so the store is closed on that path
            // too.
            certificationStore.Close();

            if (result == null)
            {
                Console.WriteLine(ioNoCertificate_keinBenutzerZertifikat);
            }

            // Two or more matches throw. None returns null, which triggers the machine store
            // fallback.
            if (overAllSearchCount > 1)
            {
                throw new Exception(ioNoCertificate_mehrereZertifikate);
            }

            return result!;
        }

        /// <summary>
        /// Splits a distinguished name at commas and then at equals signs, and returns the value of
        /// the last CN part, or an empty string if there is none. For example, "O=Example,
        /// CN=12345, C=DE" yields "12345".
        /// </summary>
        private static string GetCommonName(string subjectOrIssuer)
        {
            var strings = subjectOrIssuer.Split(',');
            string commonName = string.Empty;
            foreach (var value in strings)
            {
                var keyValue = value.Split('=');
                if (keyValue[0].Trim() == "CN")
                {
                    commonName = keyValue[1];
                }
            }

            return commonName;
        }

        /// <summary>
        /// Returns the first certificate whose simple name parses as a number, or null if none
        /// does. Unlike the user search, it stops at the first match and does not count duplicates.
        /// </summary>
        public static X509Certificate2? GetCertificate_LocalMachine()
        {
            X509Certificate2? result = null;
            X509Store certificationStore = new X509Store(StoreLocation.LocalMachine);
            certificationStore.Open(OpenFlags.ReadOnly);

            foreach (var certificate in certificationStore.Certificates
                        .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.None, validOnly: true))
            {
                if (CheckIfCommonNameIsNumeric(certificate) == true)
                {
                    result = certificate;
                    break;
                }
            }

            certificationStore.Close();

            if (result == null)
            {
                Console.WriteLine(ioNoCertificate_keinComputerZertifikat);
            }

            return result!;
        }

        /// <summary>
        /// Returns false for a null certificate; otherwise it tests the simple name that
        /// GetNameInfo reports.
        /// </summary>
        private static bool CheckIfCommonNameIsNumeric(X509Certificate2 certificate)
        {
            bool result = false;
            if (certificate != null)
            {
                BigInteger _; // just used for check value type
                result = BigInteger.TryParse(certificate.GetNameInfo(X509NameType.SimpleName, false), out _);
            }

            return result;
        }

        /// <summary>
        /// BigInteger accepts digit strings of any length, so "1234567890123456789012345", which is
        /// beyond the range of long, counts as numeric. An empty string returns false.
        /// </summary>
        private static bool CheckIfCommonNameIsNumeric(string subjectCommonName)
        {
            BigInteger _; // just used for check value type
            return BigInteger.TryParse(subjectCommonName, out _);
        }
    }
}
