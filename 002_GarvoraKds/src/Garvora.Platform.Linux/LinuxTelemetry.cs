using System.Runtime.InteropServices;
using Garvora.Core.Config;
using Garvora.Core.Telemetry;

namespace Garvora.Platform.Linux;

/// <summary>Error telemetry settings of a Linux app: reports wait in its state directory.</summary>
public static class LinuxTelemetry
{
    public static ErrorTelemetryOptions Options(LinuxAppLayout layout, string version, Func<BrandInfo> brand)
    {
        // The install channel is asked by the short app name (garvora-kds -> kds), as its package is named.
        const string prefix = "garvora-";
        var app = layout.AppId.StartsWith(prefix, StringComparison.Ordinal) ? layout.AppId[prefix.Length..] : layout.AppId;
        return new ErrorTelemetryOptions(
            Path.Combine(layout.State, "telemetry"),
            layout.AppId,
            version,
            RuntimeInformation.OSDescription,
            LinuxInstall.Tag(LinuxInstall.Current(app)),
            brand);
    }
}
