/*
 * Exposes a liveness check that returns the current UTC time, and a status route that reports the
 * ImportQueue's pending count, the process uptime and the runtime version.
 */
using Nortadex.Service.Workers;

namespace Nortadex.Service.Endpoints;

public static class StatusEndpoints
{
    public static void MapStatusEndpoints(this WebApplication app)
    {
        // GET /health — Health check
        app.MapGet("/health", () =>
        {
            return Results.Ok(new { ok = true, at = DateTime.UtcNow });
        });

        // GET /api/status — Statut du service
        app.MapGet("/api/status", (ImportQueue queue) =>
        {
            // Uptime is measured from local DateTime.Now because Process.StartTime is in local
            // time. Subtracting it from UtcNow would shift the result by the time zone offset.
            return Results.Ok(new
            {
                service = "Nortadex Service",
                version = "1.0.0-mvp",
                running = true,
                pendingImports = queue.PendingCount,
                at = DateTime.UtcNow,
                uptimeSeconds = (long)(DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalSeconds,
                dotnetVersion = Environment.Version.ToString()
            });
        });
    }
}
