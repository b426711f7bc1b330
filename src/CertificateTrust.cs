using System.Security.Cryptography.X509Certificates;
using ValsaLor.Engine;

namespace ValsaLor;

/// <summary>
/// The root certificate shipped beside the launcher, and whether Windows trusts it.
/// </summary>
internal static class CertificateTrust
{
    internal const string FileName = "zensazo-root.crt";

    internal static X509Certificate2 Load() =>
        X509CertificateLoader.LoadCertificateFromFile(LauncherProfile.Asset(FileName));

    /// <summary>True when the bundled root is in the user's or the machine's trusted roots.</summary>
    internal static bool IsTrusted()
    {
        X509Certificate2 bundled;
        try { bundled = Load(); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException) { return false; }
        using (bundled)
            foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                // A store that cannot be opened counts as not trusting it.
                try
                {
                    using var store = new X509Store(StoreName.Root, location);
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, bundled.Thumbprint, false).Count > 0) return true;
                }
                catch (System.Security.Cryptography.CryptographicException) { }
            }
        return false;
    }
}
