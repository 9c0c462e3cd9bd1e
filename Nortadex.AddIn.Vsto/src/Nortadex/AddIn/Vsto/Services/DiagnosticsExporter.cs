/*
 * Builds a support ZIP for the current user. ExportAsync creates a uniquely named folder under the
 * temp directory, copies the add-in log and the newest service log into it, and writes the recent
 * ERROR entries. It then asks the local API for the service status and combines that with machine
 * facts, file states and an optional environment report into manifest.json, from which README.txt
 * is also built. The folder is zipped to a sibling path and then deleted, so only the ZIP remains.
 * The log copies, the error summary and the status call are each guarded, so a failed copy or an
 * unreachable service yields a thinner bundle rather than a failed export.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nortadex.AddIn.Vsto.Services
{
    /// <summary>
    /// Service d'export ZIP de diagnostic pour le support.
    /// Collecte les logs, l'état du service local et les infos système dans un dossier temp,
    /// puis les compresse en un bundle ZIP utilisateur (sans contenu PDF ni métadonnées documentaires).
    /// </summary>
    public static class DiagnosticsExporter
    {
        /// <summary>
        /// Per-user local application data root shared by the service executable, the database and
        /// the service logs; EnvironmentDiagnosticsService builds the same path for its checks, so
        /// the manifest and the checks describe the same files.
        /// </summary>
        private static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Nortadex");

        // =====================================================================
        // PUBLIC API
        // =====================================================================

        /// <summary>
        /// Exporte un ZIP de diagnostic complet.
        /// Retourne le chemin du ZIP créé.
        /// </summary>
        /// <param name="api">API locale pour obtenir le status du service.</param>
        /// <param name="excelVersion">Version Excel (null si non disponible).</param>
        /// <param name="documentCount">Nombre de documents dans la session (-1 si inconnu).</param>
        /// <param name="envReport">
        /// Rapport diagnostic pré-généré.
        /// Si null, le manifest indique que le diagnostic n'a pas été exécuté.
        /// </param>
        public static async Task<string> ExportAsync(
            LocalApiClient api,
            string excelVersion = null,
            int documentCount = -1,
            EnvironmentDiagnosticsReport envReport = null)
        {
            AddinLogger.Info("DiagnosticsExporter: export start");

            // Local time, formatted so that folder names sort chronologically; the same moment is
            // not reused for the manifest, which takes its own timestamp later.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The folder name carries the timestamp to the second and a short unique suffix, so two
            // exports in the same second never share one work folder or one ZIP path.
            var workDir = Path.Combine(Path.GetTempPath(), $"nortadex_diag_{timestamp}_{Guid.NewGuid().ToString("N").Substring(0, 8)}");
            // The work folder must exist before any copy, because every later step writes straight
            // into it.
            Directory.CreateDirectory(workDir);

            // The try/finally exists only for cleanup: there is no catch, so an exception from the
            // manifest, README or ZIP step reaches the caller, and the work folder is still
            // removed.
            try
            {
                // 1. Copier les logs réels en premier.
                CopyAddinLog(workDir);
                // Runs after the add-in log copy but does not depend on it; each copy writes its
                // own fallback .error file on failure, so one bad log does not block the other.
                CopyServiceLog(workDir);
                // Reads the in-memory recent entries rather than the log file, so it still
                // produces output when the add-in log could not be copied.
                WriteLastErrors(workDir);

                // 2. Récupérer le status du service (optionnel — l'export continue même si null)
                var serviceStatusJson = await TryGetServiceStatusAsync(api);

                // 3. Construire le manifest
                var manifest = BuildManifest(excelVersion, documentCount, serviceStatusJson, envReport);
                // Serialized with indentation so support can read it directly; a null service
                // status or a negative document count shows up as JSON null rather than as a
                // missing key.
                File.WriteAllText(
                    Path.Combine(workDir, "manifest.json"),
                    JsonConvert.SerializeObject(manifest, Formatting.Indented),
                    Encoding.UTF8);

                // 4. Écrire un README utilisateur
                File.WriteAllText(
                    Path.Combine(workDir, "README.txt"),
                    BuildReadme(manifest),
                    Encoding.UTF8);

                // 5. Compresser en ZIP
                var zipPath = workDir + ".zip";
                // CreateFromDirectory throws if the target file already exists, so a ZIP left over
                // at the same path is removed first.
                if (File.Exists(zipPath)) File.Delete(zipPath);

                // Passing false for includeBaseDirectory puts the files at the root of the archive
                // instead of inside a folder named after the work directory. The ZIP is a sibling
                // of the work folder, so the cleanup in finally does not touch it.
                ZipFile.CreateFromDirectory(workDir, zipPath, CompressionLevel.Optimal, false);

                // Logs the full path so the ZIP can still be located from the add-in log if the
                // caller does not show it.
                AddinLogger.Info($"DiagnosticsExporter: zip créé → {zipPath}");
                // This extra marker appears only when a report was passed in; the manifest also
                // records the absence of a report with its own note.
                if (envReport != null)
                    AddinLogger.Info("[DIAG] On-demand diagnostics export included");

                // The caller owns the returned file; nothing here deletes it later.
                return zipPath;
            }
            finally
            {
                // A cleanup failure, for example a file still locked, is swallowed so it neither
                // replaces the returned path nor hides an exception already propagating from the
                // try block.
                try { Directory.Delete(workDir, recursive: true); } catch { }
            }
        }

        // =====================================================================
        // CONTENU DU BUNDLE
        // =====================================================================

        private static void CopyAddinLog(string workDir)
        {
            // The add-in log path comes from AddinLogger, not from DataDir. A missing file is
            // silently skipped, and the manifest records its absence separately through
            // addin_log_exists.
            var logPath = AddinLogger.GetLogPath();
            if (!File.Exists(logPath)) return;

            try { File.Copy(logPath, Path.Combine(workDir, "addin.log"), overwrite: true); }
            catch (Exception ex)
            {
                AddinLogger.Warn($"DiagnosticsExporter: impossible de copier addin.log — {ex.Message}");
                // The fallback file carries the exception message into the bundle, so support can
                // tell a read failure apart from a log that never existed.
                File.WriteAllText(Path.Combine(workDir, "addin.log.error"), "Impossible de lire le log add-in : " + ex.Message);
            }
        }

        /// <summary>
        /// Copies only one service log, the newest by last write time among files matching
        /// service-*.log. A missing folder or no matching file adds nothing to the bundle, and the
        /// original file name is kept.
        /// </summary>
        private static void CopyServiceLog(string workDir)
        {
            var serviceLogDir = Path.Combine(DataDir, "logs");
            if (!Directory.Exists(serviceLogDir)) return;

            var latest = Directory
                .GetFiles(serviceLogDir, "service-*.log")
                .OrderByDescending(f => File.GetLastWriteTime(f))
                .FirstOrDefault();

            if (latest != null)
            {
                try { File.Copy(latest, Path.Combine(workDir, Path.GetFileName(latest)), overwrite: true); }
                catch (Exception ex)
                {
                    AddinLogger.Warn($"DiagnosticsExporter: impossible de copier service log — {ex.Message}");
                    File.WriteAllText(Path.Combine(workDir, "service.log.error"), "Impossible de lire le log service : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Keeps at most the last 20 ERROR entries in their original order. With 35 errors,
        /// Skip(15) keeps entries 16 to 35; with 5, Skip(0) keeps all. With none, no file is
        /// written. Any exception is swallowed so the export continues.
        /// </summary>
        private static void WriteLastErrors(string workDir)
        {
            try
            {
                var recentErrors = AddinLogger.GetRecentEntries()
                    .Where(e => e.Level == "ERROR")
                    .ToArray();
                recentErrors = recentErrors.Skip(Math.Max(0, recentErrors.Length - 20)).ToArray();

                if (recentErrors.Length == 0) return;

                var sb = new StringBuilder();
                sb.AppendLine($"Dernières erreurs récentes ({recentErrors.Length}) — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine(new string('-', 60));
                foreach (var e in recentErrors)
                    sb.AppendLine($"[{e.Timestamp:HH:mm:ss}] {e.Message}");

                File.WriteAllText(Path.Combine(workDir, "last_errors.txt"), sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Gathers everything support needs into a flat JSON object. The db_size_kb value uses
        /// integer division and -1 for absence: 1536 bytes gives 1, 800 bytes gives 0.
        /// </summary>
        private static JObject BuildManifest(
            string excelVersion,
            int documentCount,
            JObject serviceStatus,
            EnvironmentDiagnosticsReport envReport = null)
        {
            var dbPath = Path.Combine(DataDir, "nortadex.db");
            var hasDb = File.Exists(dbPath);
            var dbSizeKb = hasDb ? new FileInfo(dbPath).Length / 1024 : -1;

            var serviceExePath = Path.Combine(DataDir, "Nortadex.Service.exe");

            var addinVersion = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString() ?? "unknown";

            var serviceLogDir = Path.Combine(DataDir, "logs");
            // Uses the same newest-by-write-time rule as CopyServiceLog, so service_log_file names
            // the log that was selected for copying; "none" is written when the folder or any
            // match is missing.
            var latestServiceLog = Directory.Exists(serviceLogDir)
                ? Directory.GetFiles(serviceLogDir, "service-*.log")
                      .OrderByDescending(f => File.GetLastWriteTime(f))
                      .FirstOrDefault()
                : null;

            return new JObject
            {
                // Horodatage et machine
                ["export_timestamp"]    = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["machine_name"]        = Environment.MachineName,
                ["user_name"]           = Environment.UserName,

                // OS / framework
                ["os_version"]          = Environment.OSVersion.ToString(),
                ["os_version_detail"]   = $"{Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}.{Environment.OSVersion.Version.Build}",
                ["architecture"]        = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                ["dotnet_runtime"]      = Environment.Version.ToString(),

                // Versions Nortadex
                ["excel_version"]       = excelVersion ?? "n/a",
                ["addin_version"]       = addinVersion,
                ["service_status"]      = serviceStatus ?? (JToken)JValue.CreateNull(),

                // Chemins et état des fichiers
                ["service_exe_path"]    = serviceExePath,
                ["service_exe_exists"]  = File.Exists(serviceExePath),
                ["db_path"]             = dbPath,
                ["db_exists"]           = hasDb,
                ["db_size_kb"]          = dbSizeKb,
                ["addin_log_path"]      = AddinLogger.GetLogPath(),
                ["addin_log_exists"]    = File.Exists(AddinLogger.GetLogPath()),
                ["service_log_folder"]  = serviceLogDir,
                ["service_log_file"]    = latestServiceLog ?? "none",

                // Contexte applicatif
                ["document_count"]      = documentCount >= 0 ? (JToken)documentCount : JValue.CreateNull(),
                ["note_sensitive_data"] = "Ce bundle ne contient pas de PDF ni de données documentaires.",
                ["environment_checks"]  = BuildEnvChecksSection(envReport),
            };
        }

        /// <summary>
        /// With no report, the section holds only an explanatory note. Otherwise each check becomes
        /// one array entry, with severity written as the enum member name, and the counts come from
        /// the report's computed properties.
        /// </summary>
        private static JToken BuildEnvChecksSection(EnvironmentDiagnosticsReport report)
        {
            if (report == null)
                return new JObject { ["note"] = "Diagnostic non exécuté (exporter depuis l'onglet Support pour l'inclure)" };

            var checksArr = new JArray();
            foreach (var c in report.Checks)
            {
                checksArr.Add(new JObject
                {
                    ["check"]   = c.CheckKey,
                    ["category"]= c.Category,
                    ["severity"]= c.Severity.ToString(),
                    ["status"]  = c.StatusMessage,
                    ["details"] = c.TechnicalDetails,
                    ["blocking"]= c.IsBlocking,
                });
            }
            return new JObject
            {
                ["run_at"]          = report.RunAt.ToString("yyyy-MM-dd HH:mm:ss"),
                ["error_count"]     = report.ErrorCount,
                ["warning_count"]   = report.WarningCount,
                ["checks"]          = checksArr,
            };
        }

        /// <summary>
        /// Only the header values come from the manifest. The file list is fixed text, so it names
        /// addin.log and last_errors.txt even in bundles where they were not written.
        /// </summary>
        private static string BuildReadme(JObject manifest)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== NORTADEX — Bundle Diagnostic ===");
            sb.AppendLine();
            sb.AppendLine($"Exporté le : {manifest["export_timestamp"]}");
            sb.AppendLine($"Machine    : {manifest["machine_name"]}");
            sb.AppendLine($"OS         : {manifest["os_version"]}");
            sb.AppendLine($"Add-in     : v{manifest["addin_version"]}");
            sb.AppendLine();
            sb.AppendLine("Fichiers inclus dans ce bundle :");
            sb.AppendLine("  addin.log              — logs du complément Excel");
            sb.AppendLine("  service-*.log          — logs du service local");
            sb.AppendLine("  last_errors.txt        — dernières erreurs récentes (si présentes)");
            sb.AppendLine("  manifest.json          — informations machine / versions / état");
            sb.AppendLine("  README.txt             — ce fichier");
            sb.AppendLine();
            sb.AppendLine("Ce bundle ne contient pas de PDF, de données documentaires");
            sb.AppendLine("ni de contenu de classeur Excel.");
            sb.AppendLine();
            sb.AppendLine("Pour le support : envoyez ce fichier ZIP à votre contact Nortadex.");

            return sb.ToString();
        }

        // =====================================================================
        // SERVICE STATUS (optionnel)
        // =====================================================================

        private static async Task<JObject> TryGetServiceStatusAsync(LocalApiClient api)
        {
            // Produces one of three manifest states: null when the API returns no status, the
            // healthy, version and pending-jobs fields on success, or healthy=false with an error
            // marker when the call throws.
            try
            {
                var status = await api.GetStatusAsync();
                if (status == null) return null;
                return new JObject
                {
                    ["healthy"] = status.Healthy,
                    ["version"] = status.Version,
                    ["pending_jobs"] = status.PendingJobs,
                };
            }
            catch { return new JObject { ["healthy"] = false, ["error"] = "service unreachable" }; }
        }
    }
}
