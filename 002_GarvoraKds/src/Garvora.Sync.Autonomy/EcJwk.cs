using System.Buffers.Text;
using System.Security.Cryptography;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// The public half of a P-256 station key as a JSON Web Key (RFC 7517): the point's coordinates in
/// base64url. Serialized with web naming it is the JWK itself (<c>{"kty","crv","x","y"}</c>).
/// </summary>
public sealed record EcJwk(string Kty, string Crv, string X, string Y)
{
    public static EcJwk Of(ECPoint q) =>
        new("EC", "P-256", Base64Url.EncodeToString(q.X), Base64Url.EncodeToString(q.Y));
}
