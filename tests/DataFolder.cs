namespace Weltero.UnitTests;

/// <summary>Each test works in a throwaway data folder (WELTERO_DATA), removed afterwards.</summary>
public abstract class DataFolder : IDisposable
{
    protected readonly string Data = Path.Combine(Path.GetTempPath(), "weltero-tests-" + Guid.NewGuid().ToString("N")[..8]);

    protected DataFolder() => Environment.SetEnvironmentVariable("WELTERO_DATA", Data);

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("WELTERO_DATA", null);
        try { Directory.Delete(Data, true); } catch { }
    }
}
