/*
 * Finds the one client certificate the program needs, searching the current user's store first and
 * the local machine store only when the user store yields nothing. The user search narrows the
 * store with chained Find calls, then checks subject and issuer common names, and treats more than
 * one hit as an error. The machine search takes the first certificate whose subject simple name is
 * an integer. If neither store gives a certificate, GetCertificate throws a plain Exception with
 * the user-facing message, and every failure is logged before it is rethrown.
 */
using Serilog;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Numerics;

namespace PribeTix.Model.DCO
{

    public class CertificateAccess
    {
        public enum SignatureType
        {
            Detached = 0,
            Enveloped = 1
        }

        /// <summary>
        /// Message of the exception GetCertificate throws when both stores come up empty; the two
        /// store-specific texts below are only logged or printed, while the multiple-match text
        /// becomes an exception message.
        /// </summary>
        private static readonly string ioNoCertificate = "Für diese Aktion wird die SmartCard benötigt. Achten Sie bitte darauf, dass das Smartcard-Symbol in der Icon-Leiste grün ist und geben Sie die korrekte PIN ein!";

        private static readonly string ioNoCertificate_mehrereZertifikate = "Mehr als ein geeignetes TORDEREL Zertifikat im Zertifkatsspeicher gefunden.";
        private static readonly string ioNoCertificate_keinBenutzerZertifikat = "Kein geeignetes TORDEREL Zertifikat im Benutzer-Zertifkatsspeicher gefunden.";
        private static readonly string ioNoCertificate_keinComputerZertifikat = "Kein geeignetes TORDEREL Zertifikat im Computer-Zertifkatsspeicher gefunden.";

        private const string LogPrefix = "[CertificateAccess] ";

        /// <summary>
        /// Lokalisiert und liefert das für die Belege-Online benötigte Zertifikat zurück.
        /// </summary>
        /// <returns>X509Certficate2</returns>
        public static X509Certificate2 GetCertificate()
        {
            // The catch only logs and rethrows with throw; callers see the original exception and
            // stack, including the multiple-certificates exception from the user search, which
            // also stops the machine store from being tried.
            try
            {
                X509Certificate2 certificate = null;

                Logger.Details.Debug("[CertificateAccess] Start GetCertificate");

                certificate = GetCertificate_User();

                if (certificate == null)
                {
                    Logger.Details.Information(LogPrefix + ioNoCertificate_keinBenutzerZertifikat);
                    certificate = GetCertificate_LocalMachine();

                    if (certificate != null)
                    {
                        Logger.Details.Debug("[CertificateAccess] Found machine certificate: " + certificate.SerialNumber);
                    }
                }
                else
                {
                    Logger.Details.Debug("[CertificateAccess] Found user certificate: " + certificate.SerialNumber);
                }

                if (certificate == null)
                {
                    Logger.Details.Information(LogPrefix + ioNoCertificate_keinComputerZertifikat);
                    throw (new Exception(ioNoCertificate));
                }

                Logger.Details.Debug("[CertificateAccess] GetCertificate successfully finished");

                return certificate;
            }
            catch (Exception ex)
            {
                Logger.Details.Information("[CertificateAccess] No certificate found: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Durchsucht der aktuellen Benutzer-Zertifkatsspeicher nach einem gültigem TORDEREL Zertifikat.
        /// </summary>
        /// <returns>ein gültiges TORDEREL Zertifikat</returns>
        private static X509Certificate2 GetCertificate_User()
        {
            X509Certificate2 certificate = null;
            int intCountFoundCertificates = 0;

            X509Store store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Each Find filters the previous result with validOnly true, so only certificates that
            // pass chain validation remain; all three issuer fragments must appear in the issuer
            // name, validity is checked against the local clock, and key usage must include
            // digital signature.
            foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindByIssuerName, "CA TORDEREL ", true).Find(X509FindType.FindByIssuerName, "TORDEREL eG", true).Find(X509FindType.FindByIssuerName, "DE", true).Find(X509FindType.FindByTimeValid,
                                                                       DateTime.Now, true).Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, true))
            {

                var subjectCommonName = GetCommonName(cert.Subject);
                var issuerCommonName = GetCommonName(cert.Issuer);

                // A certificate is kept unless both hold: its subject CN parses as an integer and
                // its issuer CN begins with "CA TORDEREL D"; a kept one must also contain the
                // organisation and country in exactly this order and spacing.
                if (!(CheckIfCommonNameIsNumeric(subjectCommonName) &&
                    issuerCommonName.StartsWith("CA TORDEREL D")))
                {
                    if (cert.Issuer.Contains("O=TORDEREL eG, C=DE"))
                    {
                        // Every kept certificate is counted but only the last is held, so the
                        // count decides whether the result is ambiguous.
                        intCountFoundCertificates += 1;
                        certificate = cert;
                    }
                }
            }
            store.Close();

            if (certificate == null)
            {
                Console.WriteLine(ioNoCertificate_keinBenutzerZertifikat);
            }

            // Two or more kept certificates throw although one was stored, so callers get no
            // certificate rather than an arbitrary one.
            if (intCountFoundCertificates > 1)
            {
                throw (new Exception(ioNoCertificate_mehrereZertifikate));
            }

            return certificate;
        }

        /// <summary>
        /// Returns the text after the first '=' of the last comma-separated part keyed CN, or an
        /// empty string if there is none; "CN=12345, O=Example, C=DE" gives "12345".
        /// </summary>
        private static string GetCommonName(string subjectOrIssuer)
        {
            string[] parts = subjectOrIssuer.Split(',');
            string subjectOrIssuerCommonName = string.Empty;
            foreach (string part in parts)
            {
                string[] subparts = part.Split('=');
                if (subparts[0].Trim() == "CN")
                {
                    subjectOrIssuerCommonName = subparts[1];
                }
            }

            return subjectOrIssuerCommonName;
        }

        /// <summary>
        /// Durchsucht der aktuellen Computer-Zertifkatsspeicher nach einem gültigem TORDEREL Zertifikat.
        /// </summary>
        /// <returns>ein gültiges TORDEREL Zertifikat</returns>
        public static X509Certificate2 GetCertificate_LocalMachine()
        {
            X509Certificate2 certificate = null;

            X509Store store = new X509Store(StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // The key usage filter is given X509KeyUsageFlags.None with validOnly true; unlike the
            // user search, no issuer is checked, and the loop takes the first certificate with a
            // numeric subject name, so store order decides among several.
            foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.None, true))
            {
                if (CheckIfCommonNameIsNumeric(cert))
                {
                    certificate = cert;
                    break;
                }
            }
            store.Close();

            if (certificate == null)
            {
                Console.WriteLine(ioNoCertificate_keinComputerZertifikat);
            }

            return certificate;
        }

        /// <summary>
        /// Parses the subject's simple name as a BigInteger so long numbers like the example fit; a
        /// null certificate gives false.
        /// </summary>
        private static bool CheckIfCommonNameIsNumeric(X509Certificate2 certificate)
        {
            // Vergleiche den HauptName = Zertifikatsnummer
            // z.B. CN = 00044000003981
            bool subjectCommonNameIsNumeric = false;

            if (certificate != null)
            {
                subjectCommonNameIsNumeric = BigInteger.TryParse(certificate.GetNameInfo(X509NameType.SimpleName, false), out BigInteger zertifikatsnummer);
            }

            return subjectCommonNameIsNumeric;
        }

        /// <summary>
        /// Used with the CN from GetCommonName; an empty string gives false.
        /// </summary>
        private static bool CheckIfCommonNameIsNumeric(string subjectCommonName)
        {
            return BigInteger.TryParse(subjectCommonName, out BigInteger zertifikatsnummer);
        }
    }
}
