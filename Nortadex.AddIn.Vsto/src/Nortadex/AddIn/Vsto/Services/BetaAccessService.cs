/*
 * Decides whether the add-in may run by combining a local JSON cache of the last server verdict
 * with a call to a validation server. CheckAccess ties the pieces together in order. It loads the
 * cache and accepts it while it is authorized, unexpired and checked within the grace period.
 * Otherwise it re-sends the cached email and access code, and it shows the login dialog only when
 * no usable credentials are cached. Every authorizing server verdict is written back with a fresh
 * check time. The cache and the machine identifier share one folder under local application data.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Nortadex.AddIn.Vsto.Beta;

namespace Nortadex.AddIn.Vsto.Services
{
    /// <summary>
    /// Runs synchronously: CallServer blocks the calling thread while waiting on the network, and
    /// the login path shows a modal dialog.
    /// </summary>
    public class BetaAccessService
    {
        private const string BetaServerUrl   = "https://api.licensing-portal.example";
        private const string AppVersion       = "0.4-beta";
        /// <summary>
        /// Days a successful server check keeps the cache valid without contacting the server; the
        /// comparison is strict, so a check made exactly five days ago no longer counts.
        /// </summary>
        private const int    GraceDays        = 5;
        private const int    HttpTimeoutSec   = 10;

        private static readonly string LocalAppData =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        private static readonly string AppFolder =
            Path.Combine(LocalAppData, "Nortadex");

        private static readonly string CachePath =
            Path.Combine(AppFolder, "beta_cache.json");

        /// <summary>
        /// Holds the identifier from GetMachineId; keeping it on disk sends the same value to the
        /// server on every run until the file is removed or emptied.
        /// </summary>
        private static readonly string MachineIdPath =
            Path.Combine(AppFolder, "machine_id.txt");

        // ─────────────────────────────────────────────────────────────────
        // POINT D'ENTRÉE PRINCIPAL — à appeler depuis ThisAddIn
        // ─────────────────────────────────────────────────────────────────

        public BetaCheckResult CheckAccess()
        {
            // The folder must exist before GetMachineId or SaveCache write into it.
            EnsureAppFolder();

            // Null here means no file, or an unreadable or malformed one; either way the silent
            // revalidation is skipped and the login dialog is shown.
            var cache = LoadCache();

            // 1. Cache valide → accès immédiat
            if (IsCacheStillValid(cache))
                return BetaCheckResult.Ok(cache.ExpiresAt);

            // 2. Cache présent mais périmé :
            //    re-valider silencieusement avec les identifiants en cache
            if (cache != null && !string.IsNullOrEmpty(cache.Email) && !string.IsNullOrEmpty(cache.AccessCode))
            {
                // Reached when a cache with both credentials exists but IsCacheStillValid rejected
                // it, for example because LastCheckUtc is six days old.
                var silent = CallServer(cache.Email, cache.AccessCode, GetMachineId());

                // Null means the server could not be reached or its reply could not be read. The
                // offline fallback then accepts the cache only if it is authorized and has an
                // ExpiresAt in the future. A cache without ExpiresAt, which IsCacheStillValid
                // treats as never expiring, therefore yields ServerUnavailable when offline.
                if (silent != null)
                {
                    // A refusal returns Denied without touching the cache, so the next start
                    // retries the same cached credentials instead of showing the dialog.
                    if (silent.Authorized)
                    {
                        // Serveur a validé → rafraîchir le cache
                        var updated = BuildCache(cache.Email, cache.AccessCode, silent);
                        // Refreshing LastCheckUtc restarts the grace window, so starts within the
                        // next five days skip the server.
                        SaveCache(updated);
                        return BetaCheckResult.Ok(silent.ExpiresAt);
                    }
                    else
                    {
                        // Serveur a refusé → accès expiré ou machine réinitialisée
                        return BetaCheckResult.Denied(silent.Message);
                    }
                }

                // Serveur injoignable, mais licence en cache non expirée → accès autorisé
                if (cache.Authorized && cache.ExpiresAt.HasValue && cache.ExpiresAt.Value > DateTime.UtcNow)
                    return BetaCheckResult.Ok(cache.ExpiresAt); // hors-ligne autorisé
                else
                    return BetaCheckResult.ServerUnavailable();
            }

            // 3. Pas de cache du tout → afficher le dialogue de connexion
            BetaLoginDialog dialog = new BetaLoginDialog();
            // Reached when there is no cache or the cache lacks an email or access code;
            // ShowDialog blocks until the user closes the dialog.
            System.Windows.Forms.DialogResult res = dialog.ShowDialog();

            // Any result other than OK, such as closing the window, yields Cancelled, whose null
            // message tells the caller there is nothing to display.
            if (res != System.Windows.Forms.DialogResult.OK)
                return BetaCheckResult.Cancelled();

            var fresh = CallServer(dialog.Email, dialog.AccessCode, GetMachineId());

            // A first login has no cached verdict to fall back on, so an unreachable server ends
            // in ServerUnavailable.
            if (fresh == null)
                return BetaCheckResult.ServerUnavailable();

            if (fresh.Authorized)
            {
                // The dialog's credentials are cached so later starts can revalidate without the
                // dialog.
                var newCache = BuildCache(dialog.Email, dialog.AccessCode, fresh);
                SaveCache(newCache);
                return BetaCheckResult.Ok(fresh.ExpiresAt);
            }
            else
            {
                // Nothing is cached on refusal, so the dialog appears again on the next start.
                return BetaCheckResult.Denied(fresh.Message);
            }
        }

        // ─────────────────────────────────────────────────────────────────
        // MACHINE ID — identifiant unique persistant stocké sur disque
        // ─────────────────────────────────────────────────────────────────

        public string GetMachineId()
        {
            // A file holding only whitespace is treated as absent and overwritten with a new id.
            // File errors are not caught here and propagate to CheckAccess.
            if (File.Exists(MachineIdPath))
            {
                string saved = File.ReadAllText(MachineIdPath).Trim();
                if (!string.IsNullOrEmpty(saved)) return saved;
            }

            // Première exécution → générer et persister un GUID
            string newId = Guid.NewGuid().ToString("N");
            // The "N" format gives 32 hex digits without hyphens. The folder is ensured again
            // because this public method may be called before CheckAccess.
            EnsureAppFolder();
            File.WriteAllText(MachineIdPath, newId);
            return newId;
        }

        // ─────────────────────────────────────────────────────────────────
        // CACHE LOCAL
        // ─────────────────────────────────────────────────────────────────

        public BetaCacheModel LoadCache()
        {
            // Every failure, including an IO error or JSON that does not fit BetaCacheModel,
            // becomes null, so a damaged cache behaves like a missing one.
            try
            {
                if (!File.Exists(CachePath)) return null;
                string json = File.ReadAllText(CachePath, Encoding.UTF8);
                return JsonConvert.DeserializeObject<BetaCacheModel>(json);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Write failures are swallowed: access granted in this run stands, but the next start sees
        /// the previous cache or none.
        /// </summary>
        public void SaveCache(BetaCacheModel cache)
        {
            try
            {
                EnsureAppFolder();
                string json = JsonConvert.SerializeObject(cache, Formatting.Indented);
                File.WriteAllText(CachePath, json, Encoding.UTF8);
            }
            catch (Exception) { /* Cache non critique */ }
        }

        /// <summary>
        /// Three conditions must hold: the verdict is authorized, ExpiresAt is absent or in the
        /// future, and fewer than GraceDays have passed since LastCheckUtc. With GraceDays 5, a
        /// check 4.9 days ago passes and one 5.0 days ago fails. A cache whose JSON lacks
        /// LastCheckUtc gets DateTime.MinValue, so the elapsed time is enormous and the cache is
        /// rejected.
        /// </summary>
        public bool IsCacheStillValid(BetaCacheModel cache)
        {
            if (cache == null || !cache.Authorized) return false;

            // Licence expirée ?
            if (cache.ExpiresAt.HasValue && cache.ExpiresAt.Value <= DateTime.UtcNow)
                return false;

            // Dernière revalidation trop ancienne ?
            return (DateTime.UtcNow - cache.LastCheckUtc).TotalDays < GraceDays;
        }

        // ─────────────────────────────────────────────────────────────────
        // APPEL SERVEUR
        // ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// Retourne null si le serveur est injoignable (timeout, pas d'Internet).
        /// Retourne BetaValidateResponse si le serveur a répondu.
        /// </summary>
        private BetaValidateResponse CallServer(string email, string code, string machineId)
        {
            // Any exception becomes null, including the timeout, DNS or socket errors, and a body
            // that is not valid JSON. A reply is parsed whatever its HTTP status, so a refusal
            // sent with an error status still reaches the caller as a response object.
            try
            {
                // This sets the allowed protocols for the whole process, not only for this
                // request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The anonymous object's property names become the JSON keys: email, code,
                // machineId and version.
                var payload = new
                {
                    email     = email,
                    code      = code,
                    machineId = machineId,
                    version   = AppVersion
                };

                string json = JsonConvert.SerializeObject(payload);

                // A new client is created per call and disposed at the end of the block. When the
                // Timeout expires, PostAsync throws and the catch turns that into null.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(HttpTimeoutSec) })
                {
                    var content  = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = http.PostAsync(BetaServerUrl + "/api/beta/validate", content)
                                       .GetAwaiter().GetResult();

                    string body = response.Content.ReadAsStringAsync()
                                                  .GetAwaiter().GetResult();

                    return JsonConvert.DeserializeObject<BetaValidateResponse>(body);
                }
            }
            catch (Exception)
            {
                // Timeout, DNS impossible, pas d'Internet → null
                return null;
            }
        }

        // ─────────────────────────────────────────────────────────────────
        // HELPERS
        // ─────────────────────────────────────────────────────────────────

        private static BetaCacheModel BuildCache(string email, string code, BetaValidateResponse r)
        {
            // Verdict fields come from the server reply and credentials from the caller.
            // LastCheckUtc is stamped now, so IsCacheStillValid measures the grace window from
            // this save.
            return new BetaCacheModel
            {
                Email       = email,
                AccessCode  = code,
                MachineId   = null,   // Non utilisé côté client
                Authorized  = r.Authorized,
                ExpiresAt   = r.ExpiresAt,
                LastCheckUtc = DateTime.UtcNow,
                BetaActive  = r.BetaActive
            };
        }

        private static void EnsureAppFolder()
        {
            if (!Directory.Exists(AppFolder))
                Directory.CreateDirectory(AppFolder);
        }

        // ─────────────────────────────────────────────────────────────────
        // DTO RÉPONSE SERVEUR
        // ─────────────────────────────────────────────────────────────────

        private class BetaValidateResponse
        {
            /// <summary>
            /// Deserialized by CallServer with keys matched by name; a missing Authorized key
            /// leaves it false, so an empty JSON object counts as a refusal.
            /// </summary>
            public bool     Authorized  { get; set; }
            public bool     BetaActive  { get; set; }
            public DateTime? ExpiresAt  { get; set; }
            public string   Message     { get; set; }
            public int      GraceDays   { get; set; }
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // MODÈLE CACHE
    // ─────────────────────────────────────────────────────────────────────

    public class BetaCacheModel
    {
        /// <summary>
        /// Shape of beta_cache.json; the email and access code are kept so CheckAccess can
        /// revalidate without asking the user again.
        /// </summary>
        public string   Email        { get; set; }
        public string   AccessCode   { get; set; }
        public string   MachineId    { get; set; }
        public bool     Authorized   { get; set; }
        public DateTime? ExpiresAt   { get; set; }
        public DateTime  LastCheckUtc { get; set; }
        public bool     BetaActive   { get; set; }
    }

    // ─────────────────────────────────────────────────────────────────────
    // RÉSULTAT PUBLIC
    // ─────────────────────────────────────────────────────────────────────

    public class BetaCheckResult
    {
        /// <summary>
        /// Only the four static factories can set these values, and Authorized is true only for Ok.
        /// </summary>
        public bool     Authorized { get; private set; }
        public string   Message    { get; private set; }   // null = pas de message à afficher
        public DateTime? ExpiresAt { get; private set; }

        public static BetaCheckResult Ok(DateTime? expiresAt)
            => new BetaCheckResult { Authorized = true, ExpiresAt = expiresAt };

        public static BetaCheckResult Denied(string message)
            => new BetaCheckResult { Authorized = false, Message = message };

        public static BetaCheckResult Cancelled()
            => new BetaCheckResult { Authorized = false, Message = null };

        /// <summary>
        /// The only factory with a fixed message; Denied carries whatever text the server returned,
        /// which may itself be null.
        /// </summary>
        public static BetaCheckResult ServerUnavailable()
            => new BetaCheckResult
            {
                Authorized = false,
                Message    = "Impossible de contacter le serveur de validation.\n\nVérifiez votre connexion internet et réessayez."
            };
    }
}
