namespace MiveVo.Core.Ports;

/// <summary>Cache kept encrypted at rest.</summary>
public interface ISecureCache
{
    /// <summary>
    /// Get on this key returns null if the stored data is later unreadable.
    /// </summary>
    void Set(string key, byte[] data);

    /// <summary>Returns null when absent or unreadable.</summary>
    byte[]? Get(string key);

    void Remove(string key);

    /// <summary>Remove everything.</summary>
    void Clear();
}
