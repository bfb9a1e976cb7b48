/*
 * Keeps the latest role assignment per player id so a stored Assignment can later be checked for
 * staleness. Record replaces any earlier entry for the id. IsCurrent compares by reference, so an
 * older Assignment with the same id and role still counts as outdated.
 */
using System.Collections.Generic;

namespace GuestMedic;

internal sealed class RoleExplanationWindow
{
    private readonly Dictionary<string,Assignment> current=new();

    internal Assignment Record(string id,int role,double now)
    {
        var assignment=new Assignment{Id=id,Role=role,At=now};
        current[id]=assignment;
        return assignment;
    }

    internal void Remove(string id)
    {
        // A null id is ignored, and removing an unknown id does nothing.
        if(id!=null)current.Remove(id);
    }

    internal void Clear()
    {
        current.Clear();
    }

    internal bool IsCurrent(Assignment a)
    {
        return a!=null&&current.TryGetValue(a.Id,out var c)&&a==c;
    }

    internal Assignment Current(string id)
    {
        return id!=null&&current.TryGetValue(id,out var a)?a:null;
    }

    internal sealed class Assignment
    {
        internal string Id;
        internal int Role;
        /// <summary>
        /// The time value the caller passed to Record. This class never reads it.
        /// </summary>
        internal double At;
    }
}
