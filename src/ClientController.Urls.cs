/*
 * Resolves the API base and browser site addresses, and opens URLs through the shell, ignoring
 * launch failures.
 */
using System.Diagnostics;

namespace Companion;

public sealed partial class ClientController
{
    private string ApiBase()
    {
        return config.ApiBase ?? DefaultApiBase;
    }

    private string SiteBase()
    {
        if (Uri.TryCreate(ApiBase(), UriKind.Absolute, out var u))
        {
            // A seven-character "ingest." prefix is cut from the host and a non-default port kept;
            // an unparsable base falls back to DefaultSite.
            var host = u.Host.StartsWith("ingest.", StringComparison.OrdinalIgnoreCase) ? u.Host[7..] : u.Host;
            return u.IsDefaultPort ? $"{u.Scheme}://{host}" : $"{u.Scheme}://{host}:{u.Port}";
        }

        return DefaultSite;
    }

    internal static void OpenUrl(string url)
    {
        try
        {
            _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}
