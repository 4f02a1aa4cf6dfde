/*
 * Keeps the station's ECDSA private key in the OS secret store as base64 PKCS#8, under
 * "station-key." plus the name, and wraps it as a software-level signing key. Open returns null
 * when the key is missing, unparsable or not 256 bits.
 */
using System.Security.Cryptography;
using Garvora.Core.Platform;
using Garvora.Sync.Autonomy;

namespace Garvora.Kds.Station;

/// <summary>
/// Ключ станции в хранилище секретов ОС (PKCS#8 в base64).
/// Ключ есть → программный ключ, нет или он негоден → null.
/// </summary>
public sealed class SecretStationKeys : IStationKeyStore
{
    public const string Prefix = "station-key.";

    private readonly ISecretStore _secrets;
    public SecretStationKeys(ISecretStore secrets) => _secrets = secrets;

    public IStationKey? Open(string name)
    {
        var base64 = _secrets.Read(Prefix + name);
        if (string.IsNullOrEmpty(base64)) return null;
        var ec = ECDsa.Create();
        try
        {
            ec.ImportPkcs8PrivateKey(Convert.FromBase64String(base64), out _);
            // Only a 256-bit key is accepted; a key of any other size is discarded and reported as
            // absent.
            if (ec.KeySize != 256) { ec.Dispose(); return null; }
            return new SoftwareStationKey(ec);
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { ec.Dispose(); return null; }
    }

    public IStationKey Create(string name)
    {
        // The old secret is removed first, so Create always replaces any stored key.
        Delete(name);
        var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        _secrets.Write(Prefix + name, Convert.ToBase64String(ec.ExportPkcs8PrivateKey()));
        return new SoftwareStationKey(ec);
    }

    public void Delete(string name) => _secrets.Delete(Prefix + name);
}

/// <summary>Ключ программного уровня: ECDSA P‑256, закрытый ключ даётся только через подпись.</summary>
public sealed class SoftwareStationKey : IStationKey, IDisposable
{
    private readonly ECDsa _ec;
    public SoftwareStationKey(ECDsa ec)
    {
        _ec = ec;
        // Only the public point is exported for the JWK.
        Jwk = EcJwk.Of(_ec.ExportParameters(false).Q);
    }
    public EcJwk Jwk { get; }
    public string Level => "software";
    /// <summary>
    /// Signatures come as raw r followed by s, 64 bytes for P-256, which is the fixed layout ES256
    /// in JWS uses instead of DER.
    /// </summary>
    public byte[] SignEs256(byte[] data) => _ec.SignData(data, HashAlgorithmName.SHA256,
        DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    public void Dispose() => _ec.Dispose();
}
