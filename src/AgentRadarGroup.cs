/*
 * Classifies an enemy for radar grouping by its components, checking gnome before banger; a
 * missing enemy or any other kind gives None.
 */
namespace GuestMedic;

internal static class AgentRadarGroup
{
    internal static AgentRadarRules.GroupKind GetKind(Enemy enemy)
    {
        if (!enemy)
            return AgentRadarRules.GroupKind.None;
        if (enemy.GetComponent<EnemyGnome>())
            return AgentRadarRules.GroupKind.Gnome;
        if (enemy.GetComponent<EnemyBang>())
            return AgentRadarRules.GroupKind.Banger;
        return AgentRadarRules.GroupKind.None;
    }
}
