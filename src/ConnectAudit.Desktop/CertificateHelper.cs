/*
 * Locates and manages the sign-in certificate in the personal (My) certificate stores. Lookups
 * search the current user's store before the local machine's and return new X509Certificate2
 * instances that the caller owns. App-generated certificates are recognised solely by a fixed
 * subject fragment. Adding a certificate first deletes every earlier app-generated certificate
 * from the current user's store, so the newly added one replaces them there.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ConnectAudit.Desktop;

internal static class CertificateHelper
{
    internal static X509Certificate2? FindByThumbprint(string thumbprint)
    {
        // Spaces are stripped and letters upper-cased, so a thumbprint pasted as "ab 12 cd" is
        // searched as "AB12CD"; an input that is blank after this returns null without opening any
        // store.
        var normalized = NormalizeThumbprint(thumbprint);
        if (string.IsNullOrEmpty(normalized))
        {
            return null;
        }

        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            // validOnly false returns matches even when the certificate has expired or its chain
            // does not validate; a CurrentUser match wins over any LocalMachine match.
            var hits = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, validOnly: false);
            if (hits.Count > 0)
            {
                return new X509Certificate2(hits[0]);
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the non-expired certificate with a private key that expires last and whose subject indicates it was created by this application.
    /// </summary>
    internal static X509Certificate2? FindAppGeneratedCertificate()
    {
        X509Certificate2? best = null;
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            foreach (var cert in store.Certificates)
            {
                if (!cert.HasPrivateKey)
                {
                    continue;
                }

                // Expired certificates are skipped, comparing in UTC so local time zones do not
                // shift the cutoff.
                if (cert.NotAfter.ToUniversalTime() < DateTime.UtcNow)
                {
                    continue;
                }

                if (!IsAppGeneratedSubject(cert))
                {
                    continue;
                }

                // Keeps only the candidate with the latest NotAfter, across both stores; the
                // replaced copy is disposed so only the returned certificate stays open, and on a
                // tie the first one found is kept.
                if (best == null || cert.NotAfter > best.NotAfter)
                {
                    best?.Dispose();
                    best = new X509Certificate2(cert);
                }
            }
        }

        return best;
    }

    internal static bool IsAppGeneratedSubject(X509Certificate2 certificate)
    {
        return certificate.Subject.Contains("CN=ConnectAudit-Graph-AppOnly", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes all Connect Audit–generated certificates from the CurrentUser\My store.
    /// </summary>
    internal static void RemoveAppGeneratedFromCurrentUser()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // Matches are copied into a list first and removed only after enumeration ends, so the
        // store is not changed while it is being iterated.
        var toRemove = new List<X509Certificate2>();
        foreach (var cert in store.Certificates)
        {
            if (IsAppGeneratedSubject(cert))
            {
                toRemove.Add(new X509Certificate2(cert));
            }
        }

        foreach (var cert in toRemove)
        {
            store.Remove(cert);
            cert.Dispose();
        }
    }

    internal static void AddToCurrentUserMy(X509Certificate2 certificate)
    {
        // The cleanup runs before the add, so a certificate that itself carries the app subject is
        // added afterwards and is not removed.
        RemoveAppGeneratedFromCurrentUser();

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
    }

    private static string NormalizeThumbprint(string thumbprint)
    {
        return thumbprint.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
    }
}
