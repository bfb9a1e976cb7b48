/*
 * Gives an enemy's display name, preferring its trimmed localized name, then its trimmed raw name,
 * and returning null when the enemy is missing or both names are blank.
 */
using Photon.Pun;
using UnityEngine;

namespace GuestMedic;

internal static class AgentEnemyName
{
    internal static string Resolve(EnemyParent enemy)
    {
        if (!enemy)
            return null;
        // Any exception from the localized lookup is swallowed, so the raw-name fallback still
        // runs.
        try
        {
            var loc = enemy.enemyNameLocalized;
            if (loc && loc.IsValid() && loc.ExistsForLocale(null))
            {
                string s = loc.GetLocalizedString(null);
                if (!string.IsNullOrWhiteSpace(s))
                    return s.Trim();
            }
        }
        catch (System.Exception)
        {
        }

        if (!string.IsNullOrWhiteSpace(enemy.enemyName))
            return enemy.enemyName.Trim();
        return null;
    }
}
