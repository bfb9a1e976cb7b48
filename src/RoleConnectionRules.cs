/*
 * Remembers the actor number last seen for each player name within one room object. A player
 * counts as disconnected when that number is missing from the room's current member list. Scope
 * must set a room before Observe records anything.
 */
using System.Collections.Generic;

namespace GuestMedic;

// New room objects mean the old actor numbers no longer matter.
internal sealed class RoleConnectionRules
{
    private readonly Dictionary<string, int> actors = new(System.StringComparer.Ordinal);
    private object room;

    internal void Scope(object currentRoom)
    {
        // Rooms are compared by reference. Passing the same object keeps the map, and any other
        // object, null included, clears it.
        if(room==currentRoom)return;
        actors.Clear();
        room=currentRoom;
    }

    internal void Observe(string player,int actor)
    {
        if(room!=null&&!string.IsNullOrEmpty(player)&&actor>0)actors[player]=actor;
    }

    internal bool Disconnected(string player,object currentRoom,ICollection<int> members)
    {
        // An unobserved player, a different room or a null member list all give false.
        return currentRoom!=null&&room==currentRoom&&members!=null&&
            !string.IsNullOrEmpty(player)&&actors.TryGetValue(player,out var a)&&!members.Contains(a);
    }

    internal static bool KeepSession(object assignedRoom,object connectedRoom,bool inRoom)
    {
        // Needs a non-null assigned room that is the same object as the connected room.
        return inRoom&&assignedRoom!=null&&assignedRoom==connectedRoom;
    }
}
