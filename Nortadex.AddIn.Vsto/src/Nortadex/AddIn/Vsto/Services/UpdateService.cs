/*
 * Compares a remote version.json with the add-in's assembly version, downloads the installer it
 * names into a folder under local application data, and starts that installer.
 * CheckForUpdatesAsync catches every exception from its request and parsing and reports it as a
 * ServerUnreachable or Error result. On success it returns the remote info that
 * DownloadUpdateAsync needs for its URL and file name. DownloadUpdateAsync and LaunchInstaller
 * throw instead, and LaunchInstaller takes the path DownloadUpdateAsync returns.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Nortadex.AddIn.Vsto.Services
{
    // ─────────────────────────────────────────────────────────────────
    // MODÈLES
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Contenu du fichier version.json hébergé sur le serveur.
    /// Structure attendue :
    /// {
    ///   "version"          : "0.5.0",
    ///   "installerUrl"     : "&lt;URL de l'installeur&gt;",
    ///   "mandatory"        : false,
    ///   "message"          : "Description des changements"
    /// }
    /// </summary>
    public class VersionInfoDto
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("installerUrl")]
        public string InstallerUrl { get; set; }

        [JsonProperty("mandatory")]
        public bool Mandatory { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class UpdateCheckResult
    {
        /// <summary>
        /// HasUpdate and IsMandatory derive only from Status and RemoteVersion. An update is
        /// mandatory only when one is available and the remote file flags it, so a null
        /// RemoteVersion means not mandatory.
        /// </summary>
        public UpdateStatus Status { get; set; }
        public VersionInfoDto RemoteVersion { get; set; }
        public Version LocalVersion { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>True si une mise à jour est disponible (peu importe si obligatoire ou non).</summary>
        public bool HasUpdate => Status == UpdateStatus.UpdateAvailable;

        /// <summary>True si la mise à jour est obligatoire → blocage au démarrage.</summary>
        public bool IsMandatory => HasUpdate && (RemoteVersion?.Mandatory ?? false);
    }

    // ─────────────────────────────────────────────────────────────────
    // UPDATE SERVICE
    // ─────────────────────────────────────────────────────────────────

    public static class UpdateService
    {
        private const string VersionUrl = "https://api.licensing-portal.example/downloads/version.json";

        // Dossier de téléchargement temporaire
        private static readonly string UpdatesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Nortadex", "updates");

        /// <summary>
        /// Runs once before the first use of the class and sets the allowed protocols for the whole
        /// process, not only for this class's clients.
        /// </summary>
        static UpdateService()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        // ─── VERSION LOCALE ─────────────────────────────────────────

        /// <summary>
        /// Version de l'add-in lue depuis l'assembly courante.
        /// </summary>
        public static Version GetLocalVersion()
            => Assembly.GetExecutingAssembly().GetName().Version;

        // ─── COMPARAISON ─────────────────────────────────────────────

        /// <summary>
        /// Parse la version distante et la compare à la version locale.
        /// </summary>
        public static bool IsNewerVersion(string remoteVersionStr, Version localVersion)
        {
            // A blank or unparseable remote string returns false, so it never offers an update.
            // Version.TryParse needs two to four numeric parts: "0.5.1" parses, "0.5.1-beta" does
            // not.
            if (string.IsNullOrWhiteSpace(remoteVersionStr)) return false;
            if (!Version.TryParse(remoteVersionStr, out Version remote)) return false;
            return remote > localVersion;
        }

        // ─── CHECK ───────────────────────────────────────────────────

        /// <summary>
        /// Récupère version.json et compare avec la version locale.
        /// Ne lève jamais d'exception.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            // Read outside the try so every result, even a failed one, reports the local version.
            Version local = GetLocalVersion();

            try
            {
                // The ten second token, not the client's default timeout, bounds the request; its
                // expiry raises TaskCanceledException, which is reported as ServerUnreachable.
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync(VersionUrl, cts.Token);
                    // An error status throws HttpRequestException, so a missing file on the server
                    // is reported as ServerUnreachable, not Error. Invalid JSON falls to the
                    // general catch and becomes Error.
                    response.EnsureSuccessStatusCode();
                    string json = await response.Content.ReadAsStringAsync();
                    VersionInfoDto info = JsonConvert.DeserializeObject<VersionInfoDto>(json);

                    // A JSON null or an object without a version yields Error rather than
                    // UpToDate.
                    if (info == null || string.IsNullOrEmpty(info.Version))
                        return Err(local, "version.json invalide ou vide");

                    bool newer = IsNewerVersion(info.Version, local);
                    return new UpdateCheckResult
                    {
                        Status = newer ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate,
                        RemoteVersion = info,
                        LocalVersion  = local
                    };
                }
            }
            catch (TaskCanceledException) { return Unreachable(local, "Timeout — serveur inaccessible"); }
            catch (HttpRequestException ex) { return Unreachable(local, ex.Message); }
            catch (Exception ex) { return Err(local, ex.Message); }
        }

        // ─── DOWNLOAD ────────────────────────────────────────────────

        /// <summary>
        /// Télécharge l'installeur depuis info.InstallerUrl.
        /// </summary>
        /// <returns>Chemin local du fichier téléchargé.</returns>
        /// <exception cref="Exception">En cas d'erreur de téléchargement.</exception>
        public static async Task<string> DownloadUpdateAsync(
            VersionInfoDto info,
            IProgress<int> progress   = null,
            CancellationToken ct      = default)
        {
            // A null info or a missing URL throws ArgumentException before anything touches the
            // disk.
            if (string.IsNullOrEmpty(info?.InstallerUrl))
                throw new ArgumentException("InstallerUrl absent dans version.json");

            Directory.CreateDirectory(UpdatesDir);

            // Nettoyer les anciens fichiers
            foreach (string old in Directory.GetFiles(UpdatesDir, "nortadex-setup-*.exe"))
            {
                // Delete failures are ignored and the file stays; a leftover with the same name as
                // the new download is overwritten by File.Create.
                try { File.Delete(old); } catch { }
            }

            string filename  = $"nortadex-setup-{info.Version}.exe";
            string destPath  = Path.GetFullPath(Path.Combine(UpdatesDir, filename));

            string baseDir = Path.GetFullPath(UpdatesDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The version string becomes part of a path. The resolved path must sit directly in
            // UpdatesDir and keep exactly the expected file name. A version containing a directory
            // separator or ".." changes one of these and throws ArgumentException. "0.5.0" gives
            // nortadex-setup-0.5.0.exe inside UpdatesDir and passes.
            if (!string.Equals(Path.GetDirectoryName(destPath), baseDir, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileName(destPath), filename, StringComparison.Ordinal))
                throw new ArgumentException("Version invalide dans version.json");

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk rather than buffered in memory, and ct can cancel each read and write.
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (HttpResponseMessage response = await client.GetAsync(
                info.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header the total stays -1 and no progress is reported.
                long total      = response.Content.Headers.ContentLength ?? -1L;
                long downloaded = 0;

                using (Stream src  = await response.Content.ReadAsStreamAsync())
                using (FileStream dest = File.Create(destPath))
                {
                    byte[] buf = new byte[81920];
                    int read;
                    while ((read = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                    {
                        await dest.WriteAsync(buf, 0, read, ct);
                        downloaded += read;
                        // The percentage is computed in long before narrowing: 30 MB of 120 MB
                        // downloaded reports 25.
                        if (total > 0)
                            progress?.Report((int)(downloaded * 100 / total));
                    }
                }
            }

            if (!File.Exists(destPath))
                throw new IOException("Fichier absent après téléchargement");

            return destPath;
        }

        // ─── LANCEMENT INSTALLEUR ────────────────────────────────────

        /// <summary>
        /// Lance l'installeur en mode interactif (l'utilisateur voit l'UI Inno Setup).
        /// Ferme Excel avant d'appeler cette méthode.
        /// </summary>
        public static void LaunchInstaller(string installerPath)
        {
            // Throws FileNotFoundException for a missing path. Otherwise the installer starts
            // through the shell, and the method returns without waiting for it.
            if (!File.Exists(installerPath))
                throw new FileNotFoundException("Installeur introuvable", installerPath);

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName       = installerPath,
                UseShellExecute = true     // affiche l'interface Inno Setup à l'utilisateur
            };

            Process.Start(psi);
        }

        // ─── HELPERS ─────────────────────────────────────────────────

        private static UpdateCheckResult Unreachable(Version local, string msg)
            => new UpdateCheckResult { Status = UpdateStatus.ServerUnreachable, LocalVersion = local, ErrorMessage = msg };

        /// <summary>
        /// Unreachable covers timeouts and HTTP errors, and Err covers every other failure. Both
        /// leave RemoteVersion null, so HasUpdate and IsMandatory are false.
        /// </summary>
        private static UpdateCheckResult Err(Version local, string msg)
            => new UpdateCheckResult { Status = UpdateStatus.Error,             LocalVersion = local, ErrorMessage = msg };
    }
}
