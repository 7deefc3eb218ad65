namespace WaCrm.Api.Data;

/// <summary>The workspace the current request or job runs in. Null means every workspace.</summary>
public static class TenantScope
{
    private static readonly AsyncLocal<long?> _current = new();

    public static long? Current => _current.Value;

    /// <summary>Sets the workspace until the returned handle is disposed, then restores the outer one.</summary>
    public static IDisposable Use(long? tenantId)
    {
        var outer = _current.Value;
        _current.Value = tenantId;
        return new Restore(outer);
    }

    private sealed class Restore(long? outer) : IDisposable
    {
        public void Dispose() => _current.Value = outer;
    }
}
