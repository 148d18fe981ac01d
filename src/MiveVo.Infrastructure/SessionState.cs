using MiveVo.Core.Domain;
using MiveVo.Core.Ports;

namespace MiveVo.Infrastructure;

/// <summary>
/// The one active session and its catalog, shared by the whole program.
/// </summary>
public sealed class SessionState : ISessionState
{
    public AiSession? Current { get; private set; }

    public CatalogIndex? Catalog { get; private set; }

    public event Action? Changed;

    public void Start(AiSession session, CatalogIndex catalog)
    {
        Current = session;
        Catalog = catalog;
        Changed?.Invoke();
    }

    public void End()
    {
        Current = null;
        Catalog = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// The first activity after expiry ends the session, which sends the window back to pairing.
    /// </summary>
    public void NotifyActivity()
    {
        if (Current is { } session && session.IsExpired(DateTimeOffset.UtcNow))
        {
            End();
        }
    }
}
