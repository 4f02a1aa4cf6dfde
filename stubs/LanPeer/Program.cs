// LanPeer — a STAND-IN for another Garvora terminal of the same account on the LAN, which can't be had
// here. It does only what a peer does for a board cut off from the backend: it announces itself on the
// LAN port and serves one fixed orders snapshot, both signed with the account's LAN key from an offline
// grant (wire format: Garvora.Sync.LanWire in the app). It listens on 127.0.0.1 only.
//
// Start: dotnet run --project stubs/LanPeer -- --grant grant.json --orders orders.json --port 47811
//          --announce 127.0.0.1:47810 [--name "Bar terminal"] [--offline]
//   grant.json:  an answer of the backend's POST /v1/offline-grants (accountId, lanKey)
//   orders.json: an orders document as GET /v1/kds/orders answers it
//   --offline:   the peer says it does not reach the backend (the board then warns sooner)

using System.Net;
using System.Text.Json.Nodes;
using Garvora.LanPeer.StandIn;

string Arg(string name, string? fallback = null) =>
    args.SkipWhile(a => a != "--" + name).Skip(1).FirstOrDefault() ?? fallback ?? throw new ArgumentException("--" + name + " is needed");

var grant = JsonNode.Parse(File.ReadAllText(Arg("grant")))!;
await using var peer = new LanPeerStandIn(
    "kds",
    (string)grant["accountId"]!,
    Convert.FromBase64String((string)grant["lanKey"]!),
    "lan-peer-" + Environment.ProcessId,
    Arg("name", "LAN peer (stand-in)"),
    !args.Contains("--offline"),
    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    File.ReadAllText(Arg("orders")),
    int.Parse(Arg("port")),
    IPEndPoint.Parse(Arg("announce")),
    1000);
peer.Start();
Console.WriteLine("LAN peer stand-in serving on 127.0.0.1:" + Arg("port") + "; Ctrl+C ends it");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
