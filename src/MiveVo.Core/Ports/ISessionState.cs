using MiveVo.Core.Domain;

namespace MiveVo.Core.Ports;

/// <summary>
/// Holds the active AI session and its catalog.
/// </summary>
public interface ISessionState
{
    /// <summary>
    /// Null when no session is active; Start always supplies it together with Catalog.
    /// </summary>
    AiSession? Current { get; }

    CatalogIndex? Catalog { get; }

    event Action? Changed;

    void Start(AiSession session, CatalogIndex catalog);
    void End();
    void NotifyActivity();
}
