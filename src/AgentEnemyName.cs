/*
 * Produces a trimmed display name for an enemy, preferring its localized name and falling back to
 * the plain name; null when the enemy is missing or both names are blank.
 */
using System;
using UnityEngine.Localization;

namespace GuestMedic;

internal static class AgentEnemyName
{
    internal static string Resolve(EnemyParent enemy)
    {
        if (!enemy)
            return null;
        // Any exception from the localized lookup is swallowed so the plain name is tried instead.
        try
        {
            LocalizedAsset localized = enemy.enemyNameLocalized;
            if (localized && localized.IsValid() && localized.ExistsForLocale((Locale)null))
            {
                string text = localized.GetLocalizedString((Locale)null);
                if (!string.IsNullOrWhiteSpace(text))
                    return text.Trim();
            }
        }
        catch (Exception)
        {
        }
        if (!string.IsNullOrWhiteSpace(enemy.enemyName))
            return enemy.enemyName.Trim();
        return null;
    }
}
