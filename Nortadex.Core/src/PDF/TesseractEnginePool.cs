using Tesseract;

namespace Nortadex.Core.PDF;

/// <summary>
/// Cache thread-safe de moteurs Tesseract. Jusqu'à `Size` OCR concurrentes peuvent
/// louer un moteur ; les moteurs sont créés à la demande puis réutilisés.
/// </summary>
internal sealed class TesseractEnginePool : IDisposable
{
    private readonly string _tessDataPath;
    private readonly string _languages;
    private readonly SemaphoreSlim _slots;
    private readonly System.Collections.Concurrent.ConcurrentBag<TesseractEngine> _available = new();
    private readonly List<TesseractEngine> _all = new();
    private readonly object _createLock = new();
    private bool _disposed;

    public int Size { get; }

    public TesseractEnginePool(string tessDataPath, string languages, int size)
    {
        _tessDataPath = tessDataPath;
        _languages    = languages;
        // Sizes below 1 are raised to 1 so the semaphore always has at least one slot.
        Size          = Math.Max(1, size);
        _slots        = new SemaphoreSlim(Size, Size);
    }

    /// <summary>Lease which returns the engine to the pool on dispose.</summary>
    internal readonly struct Lease : IDisposable
    {
        private readonly TesseractEnginePool _pool;
        public TesseractEngine Engine { get; }
        internal Lease(TesseractEnginePool pool, TesseractEngine engine) { _pool = pool; Engine = engine; }
        /// <summary>
        /// Disposing the same lease twice would return the engine twice and release an extra slot.
        /// </summary>
        public void Dispose() => _pool.GiveBack(Engine);
    }

    /// <summary>Rent an engine, blocking until one is free.</summary>
    public Lease Rent()
    {
        // The slot is taken before an engine, so at most Size engines are ever created or in use
        // at once.
        _slots.Wait();
        try { return new Lease(this, Take()); }
        catch { _slots.Release(); throw; }
    }

    /// <summary>Rent an engine, asynchronously waiting until one is free.</summary>
    public async Task<Lease> RentAsync()
    {
        await _slots.WaitAsync().ConfigureAwait(false);
        try { return new Lease(this, Take()); }
        catch { _slots.Release(); throw; }
    }

    private TesseractEngine Take()
    {
        // A free engine is reused first; a new one is built only when none has been returned yet.
        if (_available.TryTake(out var e))
            return e;

        // Creation is serialised so concurrent first rentals don't add to the non-thread-safe list
        // at the same time.
        lock (_createLock)
        {
            // If this throws, Rent releases the semaphore slot it took.
            if (!Directory.Exists(_tessDataPath))
                throw new DirectoryNotFoundException(
                    $"Dossier tessdata introuvable : {_tessDataPath}\n" +
                    "Exécutez scripts/download-tessdata.ps1 pour télécharger les fichiers de " +
                    "langue.");
            var engine = new TesseractEngine(_tessDataPath, _languages, EngineMode.Default);
            _all.Add(engine);
            return engine;
        }
    }

    private void GiveBack(TesseractEngine engine)
    {
        _available.Add(engine);
        _slots.Release();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Holding the lock keeps Take from adding an engine while the list is being disposed.
        lock (_createLock)
        {
            foreach (var e in _all)
                try { e.Dispose(); } catch { /* already disposed */ }
            _all.Clear();
        }
        _slots.Dispose();
    }
}
