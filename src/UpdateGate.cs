namespace SydeVan;

// One-at-a-time guard for cleaning up update leftovers, so two running launchers do not delete
// files the other is still working with.
internal sealed class UpdateGate : IDisposable
{
    private readonly Mutex mutex;
    private UpdateGate(Mutex mutex) => this.mutex = mutex;

    public static UpdateGate? Take()
    {
        var mutex = new Mutex(false, "Local\\SydeVanUpdate");
        // WaitOne(0) never blocks. If another launcher holds the gate, Take returns null at once.
        try { if (mutex.WaitOne(0)) return new UpdateGate(mutex); }
        // The launcher that held it was killed mid-check; the system still hands it over.
        catch (AbandonedMutexException) { return new UpdateGate(mutex); }
        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        try { mutex.ReleaseMutex(); } catch (ApplicationException) { /* never acquired */ }
        mutex.Dispose();
    }
}
