/*
 * Maps typed chat text to a command and builds the localized status line for a player's role.
 * Parse compares the whole trimmed text without regard to case, so "/roles extra" or "/rolesx"
 * gives None. Status picks the language with RoleExplanationText.IsJapanese and gets the role name
 * from RoleAnnouncementSpeech.Translate.
 */
using System;

namespace GuestMedic;

internal static class RoleChatRules
{
    internal static RoleChatCommand Parse(string text)
    {
        text = text?.Trim();
        // A null text stays null after the null-conditional Trim, fails every comparison and falls
        // through to None.
        if(string.Equals(text, "/roles", StringComparison.OrdinalIgnoreCase))return RoleChatCommand.Roles;
        if(string.Equals(text, "/self", StringComparison.OrdinalIgnoreCase))return RoleChatCommand.Self;
        if(string.Equals(text, "/quit", StringComparison.OrdinalIgnoreCase))return RoleChatCommand.Quit;
        if(string.Equals(text, "/c", StringComparison.OrdinalIgnoreCase))return RoleChatCommand.AbilityStatus;
        return RoleChatCommand.None;
    }

    internal static string Status(string roleName, string locale)
    {
        var japanese=RoleExplanationText.IsJapanese(locale);
        // A null or empty role name counts as having no role.
        if(string.IsNullOrEmpty(roleName))return japanese?"現在役職はありません":"You currently have no role.";
        var name=RoleAnnouncementSpeech.Translate(roleName, locale);
        return japanese?name+"。役職についての説明は/selfで聞けます":name+". Type /self to hear about your role.";
    }
}
