namespace Garvora.Sync.Autonomy;

/// <summary>Where station keys live, by name: open an existing one, make a new one, forget one.</summary>
public interface IStationKeyStore
{
    /// <summary>The key stored under the name, or null when there is none (or it is unusable).</summary>
    IStationKey? Open(string name);

    /// <summary>A new key under the name, replacing any old one.</summary>
    IStationKey Create(string name);

    void Delete(string name);
}

/// <summary>
/// A station's private key: it never leaves the store, it only signs. The backend knows the station by
/// the public half (<see cref="Jwk"/>) sent at registration.
/// </summary>
public interface IStationKey
{
    EcJwk Jwk { get; }

    /// <summary>Where the private key is kept ("software" for a key in the secret store).</summary>
    string Level { get; }

    /// <summary>ES256 signature of the data: ECDSA P-256 over SHA-256, r‖s (64 bytes).</summary>
    byte[] SignEs256(byte[] data);
}
