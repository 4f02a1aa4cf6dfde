namespace Garvora.Core.Config;

/// <summary>The cloud circuit a brand's backend runs in; station tokens name it as their issuer.</summary>
public enum BrandCircuit
{
    Aws,
    Yandex,
}

/// <summary>A brand: its domain, the backend base URL and the circuit behind it.</summary>
public sealed record BrandInfo(string Domain, BrandCircuit Circuit)
{
    /// <summary>Every brand's backend is the one <c>GARVORA_API_BASE</c> names; no address is built in.</summary>
    public string ApiBase => (Environment.GetEnvironmentVariable("GARVORA_API_BASE") ?? "").TrimEnd('/');
}

/// <summary>The brands this terminal knows, found by the domain a session or station binding carries.</summary>
public static class Brands
{
    public static readonly BrandInfo Global = new("garvora.com", BrandCircuit.Aws);

    public static readonly BrandInfo Russia = new("garvora.ru", BrandCircuit.Yandex);

    public static IReadOnlyList<BrandInfo> All { get; } = [Global, Russia];

    public static BrandInfo? ByDomain(string? domain) =>
        All.FirstOrDefault(b => string.Equals(b.Domain, domain, StringComparison.OrdinalIgnoreCase));
}
