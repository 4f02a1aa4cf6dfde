using Garvora.Core.Platform;

namespace Garvora.Sync.Autonomy;

/// <summary>One JSON document of the station (its binding, or its cooks) kept under a name in the secret store.</summary>
public sealed class SecretKdsStationStore
{
    private readonly ISecretStore _secrets;
    private readonly string _name;

    public SecretKdsStationStore(ISecretStore secrets, string name)
    {
        _secrets = secrets;
        _name = name;
    }

    public string? Read() => _secrets.Read(_name);

    public void Write(string json) => _secrets.Write(_name, json);
}
