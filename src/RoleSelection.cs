/*
 * Builds new arrays that map each role index to a player name or null, without changing the input
 * array. Assign first clears the player from every slot, then writes the target slot and displaces
 * any earlier holder, so the player ends up in that slot only.
 */
using System;

namespace GuestMedic;

internal static class RoleSelection
{
    internal static string[] ClearPlayer(string[] current,string player)
    {
        if(current==null)throw new ArgumentNullException(nameof(current));
        var result=(string[])current.Clone();
        // A null or empty player returns an unchanged copy.
        if(string.IsNullOrEmpty(player))return result;
        for(var i=0;i<result.Length;i++)if(string.Equals(result[i],player,StringComparison.Ordinal))result[i]=null;
        return result;
    }

    internal static string[] Assign(string[] current,int role,string player)
    {
        // Unlike ClearPlayer, a null, empty or invalid input throws instead of returning a copy.
        if(current==null||current.Length==0||role<0||role>=current.Length||string.IsNullOrEmpty(player))
            throw new ArgumentException("A valid role and player are required.");
        var result=(string[])current.Clone();
        for(var i=0;i<result.Length;i++)if(result[i]==player)result[i]=null;
        result[role]=player;
        return result;
    }
}
