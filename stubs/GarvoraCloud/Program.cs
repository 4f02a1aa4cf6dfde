// GarvoraCloud — a STAND-IN for the Garvora backend, which can't be had here. It is no real service:
// sign-in is a plain page over the seed accounts, state lives in memory (loaded from seed.json beside
// it, or --seed PATH) and is gone when it stops. It stores what the KDS writes and serves it back.
//
// Start: dotnet run --project stubs/GarvoraCloud -- --urls http://127.0.0.1:5080
// The app finds it through GARVORA_API_BASE=http://127.0.0.1:5080.
//
// Routes (a bearer token from /v1/auth/token is needed where marked *):
//   GET  /signin                 sign-in page (query: redirect_uri=garvora-kds://..., state)
//   POST /signin                 form e-mail + password -> 302 to redirect_uri?code=...&state=...
//   POST /v1/auth/token          {grant_type:"authorization_code",code} | {grant_type:"refresh_token",refresh_token}
//                                -> {id_token, refresh_token, expires_in, user}
//   GET  /v1/locations         * {locations:[{id,name,address,timeZone,stations:[{id,name}]}]}
//   GET  /v1/kds/orders        * {version, orders:[...]} with an ETag; If-None-Match -> 304
//   GET  /v1/kds/menu          * {items:[...], categories:[{id,name}], stopList:{locationId:[menuItemId]}}
//   GET  /v1/kds/settings      * the KDS settings document
//   POST /v1/kds/commands      * {installationId, commands:[{id,kind,orderId?,itemId?,locationId?,set}]}
//                                kinds: order.set, item.set, stop.set, settings.set -> {applied, rejected, version}
//   GET  /v1/kds/live          * WebSocket: {"type":"hello","version":n}, then {"type":"changed","version":n,"topic":t}
//   POST /v1/telemetry/errors    stores one JSON error report -> 202 {id}
//   GET  /v1/telemetry/errors    {reports:[{id, receivedAtMs, report}]}
//   station registration, revoke, signed station feed, commands and cook PINs: see StationRoutes.cs
//   offline grants for the LAN (issue, check, revoke): see OfflineRoutes.cs
//   POST /v1/voice/transcribe  * a recorded clip -> {text} through pocketsphinx when installed: see VoiceRoutes.cs

using Garvora.Cloud.StandIn;

var app = CloudServer.Build(args);
app.Run();
