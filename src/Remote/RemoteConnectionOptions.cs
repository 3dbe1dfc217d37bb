using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FT710Remote.Remote;

/// <summary>
/// Where the control and media sockets go, and how the server's TLS certificate is trusted.
/// A pinned key (base64 SHA-256 of the certificate's SubjectPublicKeyInfo) must match exactly;
/// without a pin a certificate passes when the system trusts it, or when any certificate is
/// allowed. The key seen in the handshake is kept in <see cref="ObservedPublicKeyPin"/> when it
/// may be learned, so a first pairing can pin it (trust on first use).
/// </summary>
public sealed class RemoteConnectionOptions
{
    public RemoteConnectionOptions(Uri endpoint, string? publicKeyPin, bool allowAnyCertificate, bool allowPublicKeyLearn)
    {
        Endpoint = endpoint;
        PublicKeyPin = publicKeyPin;
        AllowAnyCertificate = allowAnyCertificate;
        AllowPublicKeyLearn = allowPublicKeyLearn;
    }

    public Uri Endpoint { get; }
    public string? PublicKeyPin { get; }
    public bool AllowAnyCertificate { get; }
    public bool AllowPublicKeyLearn { get; }
    public string? ObservedPublicKeyPin { get; set; }

    public static string PinOf(X509Certificate2 certificate) =>
        Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    internal bool Validate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (certificate is null) return false;
        using var presented = new X509Certificate2(certificate);
        var pin = PinOf(presented);
        if (AllowPublicKeyLearn) ObservedPublicKeyPin = pin;
        if (!string.IsNullOrEmpty(PublicKeyPin))
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(pin), Convert.FromBase64String(PublicKeyPin));
        return errors == SslPolicyErrors.None || AllowAnyCertificate;
    }
}
