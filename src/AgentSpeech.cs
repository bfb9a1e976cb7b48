/*
 * Turns radar and mode phrases into the player's locale and passes them to Plugin.SendRoleSpeech.
 * The language tag "ja-JP" is passed only for Japanese locales, and null otherwise. Only Japanese
 * has translations here; every other locale receives the English text unchanged.
 */
using System;
namespace GuestMedic
{
    internal static class AgentSpeech
    {
        internal static void Send(PlayerAvatar player,string message,string enemyName=null)
        {
            string locale=SemiFunc.LocaleGetCode();
            Plugin.SendRoleSpeech(player,Translate(message,locale,enemyName),IsJapanese(locale)?"ja-JP":null);
        }
        /// <summary>
        /// Matches "ja" exactly or any code starting with "ja-", ignoring case; a null code is
        /// treated as not Japanese.
        /// </summary>
        static bool IsJapanese(string localeCode)=>string.Equals(localeCode,"ja",StringComparison.OrdinalIgnoreCase) || (localeCode!=null && localeCode.StartsWith("ja-",StringComparison.OrdinalIgnoreCase));
        internal static string Translate(string message,string localeCode,string enemyName=null)
        {
            // In every locale "Tracked enemy" is replaced by the trimmed enemy name. When the name
            // is blank it falls back to the word for enemy in that language.
            if(message=="Tracked enemy")
            {
                if(!string.IsNullOrWhiteSpace(enemyName))return enemyName.Trim();
                return IsJapanese(localeCode)?"敵":"Enemy";
            }
            if(!IsJapanese(localeCode))return message;
            // The enemy name is inserted into the directional phrases; a blank name falls back to
            // the Japanese word for enemy.
            string enemy=string.IsNullOrWhiteSpace(enemyName)?"敵":enemyName.Trim();
            switch(message)
            {
                case "Switching to valuable detection":return "貴重品探知へ切り替え";
                case "Switching to enemy detection":return "敵探知へ切り替え";
                case "Scout":return "スカウト";
                case "Enemy nearby":return "敵の反応あり";
                case "Enemy ahead":return "前方に"+enemy;
                case "Enemy behind":return "後方に"+enemy;
                case "Enemy right":return "右方向に"+enemy;
                case "Enemy left":return "左方向に"+enemy;
                // Phrases without a translation are spoken as given.
                default:return message;
            }
        }
    }
}
