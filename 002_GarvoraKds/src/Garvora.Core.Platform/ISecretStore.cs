namespace Garvora.Core.Platform;

/// <summary>Small secrets kept by name (session, station key, offline grant): read, write, delete.</summary>
public interface ISecretStore
{
    /// <summary>The stored value, or null when nothing is stored under the name.</summary>
    string? Read(string name);

    void Write(string name, string value);

    /// <summary>Removes the name; a missing one is no error.</summary>
    void Delete(string name);
}
