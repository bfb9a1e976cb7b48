namespace GuestMedic;

/// <summary>
/// Gives the object that stands for the current play session. In multiplayer it is the Photon room.
/// In single player it is a token kept for as long as the same RunManager runs outside the menu.
/// </summary>
internal sealed class SessionRules
{
    object solo;
    RunManager soloRun;

    /// <summary>
    /// Null without a GameManager, in a multiplayer game outside a room, and in single player without
    /// a RunManager or in the menu. A visit to the menu or a new RunManager starts a new solo token.
    /// </summary>
    internal object Resolve(bool game, bool multiplayer, object room, RunManager run, bool menu)
    {
        if (!game || multiplayer || !run || menu)
        {
            solo = null;
            soloRun = null;
            return game && multiplayer ? room : null;
        }
        if (solo == null || soloRun != run)
        {
            solo = new object();
            soloRun = run;
        }
        return solo;
    }
}
