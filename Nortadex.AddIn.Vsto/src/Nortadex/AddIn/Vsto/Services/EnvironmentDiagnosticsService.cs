/*
 * Runs a fixed sequence of seven environment checks and collects them into one
 * EnvironmentDiagnosticsReport. Each check adds exactly one DiagnosticCheckResult and logs a START
 * line followed by an OK, WARN or FAIL line. Six checks only test for files and folders under the
 * per-user Nortadex folder or read OS and process facts. The last check awaits the local API.
 * Error and warning totals are not stored: they are recounted from Checks on each read. The
 * finished report can be passed to DiagnosticsExporter.ExportAsync, which turns it into the
 * manifest's environment_checks section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Nortadex.AddIn.Vsto.Services
{
    /// <summary>Result of a single environment check.</summary>
    public class DiagnosticCheckResult
    {
        /// <summary>
        /// A stable identifier reused as the key in the [DIAG] log lines, so a report entry can be
        /// matched with its log lines.
        /// </summary>
        public string CheckKey { get; set; }
        public string Category { get; set; }           // "Service" / "Dépendances" / "OCR" / "Stockage" / "Environnement"
        public DiagSeverity Severity { get; set; }
        public string StatusMessage { get; set; }      // short friendly label
        public string TechnicalDetails { get; set; }   // for log / manifest
        /// <summary>
        /// Set independently of Severity. In the shown checks, every blocking result also has Error
        /// severity, but not every Error is blocking only by virtue of its severity; each check
        /// decides the flag itself.
        /// </summary>
        public bool IsBlocking { get; set; }

        /// <summary>
        /// Any severity other than Error or Warning, including Info, maps to the third value, and
        /// SeverityColor follows the same three-way split.
        /// </summary>
        public string SeverityLabel => Severity == DiagSeverity.Error ? "ERR" : Severity == DiagSeverity.Warning ? "WARN" : "OK";
        public string SeverityColor => Severity == DiagSeverity.Error ? "#E74C3C" : Severity == DiagSeverity.Warning ? "#F39C12" : "#27AE60";
    }

    /// <summary>Aggregated result of a full diagnostic run.</summary>
    public class EnvironmentDiagnosticsReport
    {
        /// <summary>
        /// Get-only, but the list itself is mutable, so checks append to it directly. Insertion
        /// order is the order RunAsync calls the checks in.
        /// </summary>
        public List<DiagnosticCheckResult> Checks { get; } = new List<DiagnosticCheckResult>();
        /// <summary>
        /// Set when the report is constructed, so in RunAsync it marks the start of the run rather
        /// than its end.
        /// </summary>
        public DateTime RunAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Recounted by scanning Checks on every access, so a result added later changes the
        /// totals; Info results count toward neither total.
        /// </summary>
        public int ErrorCount => Checks.Count(c => c.Severity == DiagSeverity.Error);
        public int WarningCount => Checks.Count(c => c.Severity == DiagSeverity.Warning);
        public bool HasErrors => ErrorCount > 0;
        public bool HasWarnings => WarningCount > 0;
    }

    /// <summary>
    /// Startup diagnostics for the Nortadex add-in and local service.
    /// Runs on add-in initialization and on-demand from the Support tab.
    /// All checks are fast and non-destructive — no PDF content accessed.
    /// </summary>
    public static class EnvironmentDiagnosticsService
    {
        /// <summary>
        /// The same per-user folder as DiagnosticsExporter.DataDir. Every file and folder check
        /// below is resolved relative to it.
        /// </summary>
        private static readonly string ServiceDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Nortadex");

        /// <summary>Minimum Windows build accepted (Windows 10 1809).</summary>
        private const int MinOsBuild = 17763;

        /// <summary>
        /// Run all environment checks and return a full report.
        /// Also emits structured log entries for every check outcome.
        /// </summary>
        public static async Task<EnvironmentDiagnosticsReport> RunAsync(LocalApiClient api)
        {
            // The report is created before any check, so RunAt reflects the start of the run. The
            // counts in the completion log are read after every check has been added.
            var report = new EnvironmentDiagnosticsReport();
            AddinLogger.Log("[DIAG] Startup diagnostics START");

            CheckServiceExe(report);
            CheckNativeDependencies(report);
            CheckTessdata(report);
            CheckDatabase(report);
            CheckLocalFolders(report);
            CheckMachineEnvironment(report);
            // Awaited last, so the file-system checks complete and are recorded even when the
            // service call is slow.
            await CheckServiceHealthAsync(report, api);

            AddinLogger.Log($"[DIAG] Startup diagnostics completed | errors={report.ErrorCount} warnings={report.WarningCount}");
            return report;
        }

        // =====================================================================
        // CHECKS INDIVIDUELS
        // =====================================================================

        private static void CheckServiceExe(EnvironmentDiagnosticsReport report)
        {
            // Used both as the CheckKey and in the log lines. A missing executable is the only
            // outcome that makes this check blocking.
            const string key = "ServiceExeExists";
            var path = Path.Combine(ServiceDir, "Nortadex.Service.exe");
            AddinLogger.Log($"[DIAG] Check START | {key} | path={path}");

            if (File.Exists(path))
            {
                report.Checks.Add(new DiagnosticCheckResult
                {
                    CheckKey = key, Category = "Service",
                    Severity = DiagSeverity.Info,
                    StatusMessage = "Exécutable service trouvé",
                    TechnicalDetails = path, IsBlocking = false
                });
                AddinLogger.Log($"[DIAG] Check OK | {key} | {path}");
            }
            else
            {
                report.Checks.Add(new DiagnosticCheckResult
                {
                    CheckKey = key, Category = "Service",
                    Severity = DiagSeverity.Error,
                    StatusMessage = "Exécutable service introuvable",
                    TechnicalDetails = $"Chemin attendu : {path}", IsBlocking = true
                });
                AddinLogger.Log($"[DIAG] Check FAIL | {key} | missing={path}");
            }
        }

        private static void CheckNativeDependencies(EnvironmentDiagnosticsReport report)
        {
            const string key = "NativeDependencies";
            AddinLogger.Log($"[DIAG] Check START | {key}");

            // Each entry holds a path relative to ServiceDir (the OCR binaries sit in an x64
            // subfolder), a label used in messages, and whether its absence is blocking.
            var required = new[]
            {
                ("pdfium.dll",           "PDFium (viewer)",         true),
                ("libSkiaSharp.dll",      "SkiaSharp (rendu PDF)",   true),
                ("e_sqlite3.dll",         "SQLite natif",            true),
                ("Tesseract.dll",         "Tesseract wrapper",       false),
                ("x64\\tesseract50.dll",  "Tesseract 5 x64 (OCR)",  false),
                ("x64\\leptonica-1.82.0.dll", "Leptonica x64 (OCR)", false),
            };

            var missing = new List<string>();
            var criticalMissing = new List<string>();

            // Every missing file is logged with its full path, but the report keeps only the
            // labels.
            foreach (var (file, label, isCritical) in required)
            {
                var fullPath = Path.Combine(ServiceDir, file);
                if (!File.Exists(fullPath))
                {
                    missing.Add(label);
                    if (isCritical) criticalMissing.Add(label);
                    AddinLogger.Log($"[DIAG] Check FAIL | NativeDep | missing={fullPath}");
                }
            }

            // Severity rule: nothing missing gives Info; only non-critical files missing gives a
            // non-blocking Warning; any critical file missing gives a blocking Error. For example,
            // if the Tesseract wrapper and Leptonica are missing, the result is a Warning reading
            // "2 dépendance(s) manquante(s)". If pdfium.dll is also missing, the result becomes an
            // Error with a count of 3.
            if (missing.Count == 0)
            {
                report.Checks.Add(new DiagnosticCheckResult
                {
                    CheckKey = key, Category = "Dépendances",
                    Severity = DiagSeverity.Info,
                    StatusMessage = $"Dépendances natives présentes ({required.Length} fichiers)",
                    TechnicalDetails = ServiceDir, IsBlocking = false
                });
                AddinLogger.Log($"[DIAG] Check OK | {key}");
            }
            else
            {
                bool hasBlockingMissing = criticalMissing.Count > 0;
                report.Checks.Add(new DiagnosticCheckResult
                {
                    CheckKey = key, Category = "Dépendances",
                    Severity = hasBlockingMissing ? DiagSeverity.Error : DiagSeverity.Warning,
                    StatusMessage = $"{missing.Count} dépendance(s) manquante(s)",
                    TechnicalDetails = string.Join(", ", missing),
                    IsBlocking = hasBlockingMissing
                });
                AddinLogger.Log($"[DIAG] Check FAIL | {key} | missing={string.Join(", ", missing)}");
            }
        }

        /// <summary>
        /// Both language files are required for an Info result. If either one is missing, the check
        /// reports a Warning that names the missing files, and it is never blocking.
        /// </summary>
        private static void CheckTessdata(EnvironmentDiagnosticsReport report)
        {
            const string key = "Tessdata";
            var dir = Path.Combine(ServiceDir, "tessdata");
            var eng = Path.Combine(dir, "eng.traineddata");
            var fra = Path.Combine(dir, "fra.traineddata");
            AddinLogger.Log($"[DIAG] Check START | {key} | dir={dir}");

            var missing = new List<string>();
            if (!File.Exists(eng)) missing.Add("eng.traineddata");
            if (!File.Exists(fra)) missing.Add("fra.traineddata");

            if (missing.Count == 0)
            {
                report.Checks.Add(new DiagnosticCheckResult
                {
                    CheckKey = key, Category = "OCR",
                    Severity = DiagSeverity.Info,
                    StatusMessage = "Données OCR présentes (eng + fra)",
                    TechnicalDetails = dir, IsBlocking = false
                });
                AddinLogger.Log($"[DIAG] Check OK | {key}");
            }
            else
            {
                report.Checks.Add(new DiagnosticCheckResult
                {
                    CheckKey = key, Category = "OCR",
                    Severity = DiagSeverity.Warning,
                    StatusMessage = $"Données OCR manquantes : {string.Join(", ", missing)}",
                    TechnicalDetails = dir, IsBlocking = false
                });
                AddinLogger.Log($"[DIAG] Check WARN | {key} | missing={string.Join(", ", missing)}");
            }
        }

        private static void CheckDatabase(EnvironmentDiagnosticsReport report)
        {
            const string key = "Database";
            var dbPath = Path.Combine(ServiceDir, "nortadex.db");
            AddinLogger.Log($"[DIAG] Check START | {key} | path={dbPath}");

            // An absent database is a non-blocking Warning, and the early return skips the size
            // read, which would fail on a missing file.
            if (!File.Exists(dbPath))
            {
                // Absence = état normal au premier démarrage (le service crée la DB au premier usage)
                report.Checks.Add(new DiagnosticCheckResult
                {
                    CheckKey = key, Category = "Stockage",
                    Severity = DiagSeverity.Warning,
                    StatusMessage = "Base de données absente (normal au 1er démarrage)",
                    TechnicalDetails = dbPath, IsBlocking = false
                });
                AddinLogger.Log($"[DIAG] Check WARN | {key} | absent (first run)");
                return;
            }

            var info = new FileInfo(dbPath);
            // Integer division truncates: 2,560,000 bytes is reported as 2500 KB, and any file
            // under 1024 bytes as 0 KB.
            var sizeKb = info.Length / 1024;
            report.Checks.Add(new DiagnosticCheckResult
            {
                CheckKey = key, Category = "Stockage",
                Severity = DiagSeverity.Info,
                StatusMessage = $"Base de données présente ({sizeKb} KB)",
                TechnicalDetails = dbPath, IsBlocking = false
            });
            AddinLogger.Log($"[DIAG] Check OK | {key} | {sizeKb} KB");
        }

        /// <summary>
        /// Both folders are checked independently. When ServiceDir itself is missing, the logs
        /// folder inside it is missing too, giving two issues. Either way, the result is at most a
        /// non-blocking Warning.
        /// </summary>
        private static void CheckLocalFolders(EnvironmentDiagnosticsReport report)
        {
            const string key = "LocalFolders";
            AddinLogger.Log($"[DIAG] Check START | {key}");

            var logsDir = Path.Combine(ServiceDir, "logs");
            var issues = new List<string>();

            if (!Directory.Exists(ServiceDir)) issues.Add($"Dossier Nortadex absent : {ServiceDir}");
            if (!Directory.Exists(logsDir)) issues.Add($"Dossier logs absent : {logsDir}");

            if (issues.Count == 0)
            {
                report.Checks.Add(new DiagnosticCheckResult
                {
                    CheckKey = key, Category = "Stockage",
                    Severity = DiagSeverity.Info,
                    StatusMessage = "Dossiers locaux accessibles",
                    TechnicalDetails = ServiceDir, IsBlocking = false
                });
                AddinLogger.Log($"[DIAG] Check OK | {key}");
            }
            else
            {
                report.Checks.Add(new DiagnosticCheckResult
                {
                    CheckKey = key, Category = "Stockage",
                    Severity = DiagSeverity.Warning,
                    StatusMessage = $"{issues.Count} dossier(s) manquant(s)",
                    TechnicalDetails = string.Join(" | ", issues), IsBlocking = false
                });
                AddinLogger.Log($"[DIAG] Check WARN | {key} | {string.Join("; ", issues)}");
            }
        }

        /// <summary>
        /// Any failed OS condition (a build below MinOsBuild or a 32-bit OS) makes the check a
        /// blocking Error. A 32-bit process alone is only a Warning. All issues are joined into the
        /// status message, so a build-17134 machine running a 32-bit process reports both problems
        /// under Error severity.
        /// </summary>
        private static void CheckMachineEnvironment(EnvironmentDiagnosticsReport report)
        {
            const string key = "MachineEnvironment";
            AddinLogger.Log($"[DIAG] Check START | {key}");

            var osVersion = Environment.OSVersion.Version;
            var is64Bit = Environment.Is64BitOperatingSystem;
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one. This checks the add-in's
            // own process, independently of the OS bitness above.
            var proc64Bit = IntPtr.Size == 8;

            var issues = new List<string>();
            bool isBlocking = false;

            if (osVersion.Build < MinOsBuild)
            {
                issues.Add($"OS build {osVersion.Build} < {MinOsBuild} requis (Win10 1809+)");
                isBlocking = true;
            }
            if (!is64Bit)
            {
                issues.Add("OS 32-bit non supporté");
                isBlocking = true;
            }
            if (!proc64Bit)
            {
                // Add-in process is 32-bit — reported as a non-blocking warning.
                issues.Add("Process add-in 32-bit (attendu 64-bit)");
            }

            var osLabel = $"OS={osVersion.Major}.{osVersion.Minor}.{osVersion.Build} | OS64={is64Bit} | Process64={proc64Bit}";
            // Machine and user names go only into TechnicalDetails and the log, never into the
            // short status message.
            var machineLabel = $"Machine={Environment.MachineName} | User={Environment.UserName}";

            report.Checks.Add(new DiagnosticCheckResult
            {
                CheckKey = key, Category = "Environnement",
                Severity = isBlocking ? DiagSeverity.Error : (issues.Count > 0 ? DiagSeverity.Warning : DiagSeverity.Info),
                StatusMessage = issues.Count == 0 ? $"Environnement compatible (build {osVersion.Build})" : string.Join(", ", issues),
                TechnicalDetails = $"{osLabel} | {machineLabel}",
                IsBlocking = isBlocking
            });

            if (issues.Count == 0)
                AddinLogger.Log($"[DIAG] Check OK | {key} | {osLabel} | {machineLabel}");
            else
                AddinLogger.Log($"[DIAG] Check WARN/FAIL | {key} | {string.Join("; ", issues)}");
        }

        /// <summary>
        /// Three outcomes, each recorded as exactly one result: alive gives Info with the version;
        /// not alive gives a blocking Error; any exception gives a blocking Error that carries the
        /// exception message.
        /// </summary>
        private static async Task CheckServiceHealthAsync(EnvironmentDiagnosticsReport report, LocalApiClient api)
        {
            const string key = "ServiceHealth";
            AddinLogger.Log($"[DIAG] Check START | {key}");

            try
            {
                // Liveness is asked first, and the status is only requested from a live service.
                // If GetStatusAsync throws after a positive liveness answer, the catch below still
                // records an Error.
                var alive = await api.IsServiceAliveAsync();
                if (alive)
                {
                    var status = await api.GetStatusAsync();
                    // A null status does not fail the check: the version and pending-jobs count
                    // both fall back to "?" while severity stays Info.
                    var version = status?.Version ?? "?";
                    report.Checks.Add(new DiagnosticCheckResult
                    {
                        CheckKey = key, Category = "Service",
                        Severity = DiagSeverity.Info,
                        StatusMessage = $"Service opérationnel (v{version})",
                        TechnicalDetails = $"healthy=true | version={version} | pending={status?.PendingJobs.ToString() ?? "?"}",
                        IsBlocking = false
                    });
                    AddinLogger.Log($"[DIAG] Check OK | {key} | v{version}");
                }
                else
                {
                    report.Checks.Add(new DiagnosticCheckResult
                    {
                        CheckKey = key, Category = "Service",
                        Severity = DiagSeverity.Error,
                        StatusMessage = "Service local ne répond pas",
                        TechnicalDetails = "Port 5150 inaccessible — http://127.0.0.1:5150",
                        IsBlocking = true
                    });
                    AddinLogger.Log($"[DIAG] Check FAIL | {key} | not responding");
                }
            }
            catch (Exception ex)
            {
                // Unlike DiagnosticsExporter.TryGetServiceStatusAsync, which folds an exception
                // into a healthy=false object, this path records the exception message as a
                // blocking Error.
                report.Checks.Add(new DiagnosticCheckResult
                {
                    CheckKey = key, Category = "Service",
                    Severity = DiagSeverity.Error,
                    StatusMessage = "Erreur lors du check service",
                    TechnicalDetails = ex.Message, IsBlocking = true
                });
                AddinLogger.Log($"[DIAG] Check FAIL | {key} | ex={ex.Message}");
            }
        }
    }
}
