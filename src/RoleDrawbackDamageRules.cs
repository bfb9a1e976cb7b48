/*
 * Scales a player's outgoing attack damage by a per-role percentage and records which actor and
 * attack kind caused a hit. RoleDrawbackAttackSource carries the attacker, kind and metal flag on
 * an object. RoleDrawbackDamageScopes keeps a stack of frames pushed around an attack, and Take
 * claims the top frame once for a matching target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GuestMedic;

internal sealed class RoleDrawbackAttackSource:MonoBehaviour
{
    internal PlayerAvatar Player;
    internal DrawbackAttackKind Kind;
    internal bool MetalWeapon;
}

internal static class RoleDrawbackDamageRules
{
    internal static bool Ranged(DrawbackAttackKind kind)
    {
        // Melee and Direct are not ranged, and Direct is not a weapon either.
        return kind==DrawbackAttackKind.Firearm||kind==DrawbackAttackKind.Staff||kind==DrawbackAttackKind.Explosive;
    }

    internal static bool Weapon(DrawbackAttackKind kind)
    {
        return kind==DrawbackAttackKind.Melee||Ranged(kind);
    }

    internal static int Damage(int damage,DrawbackDamageRole role,DrawbackAttackKind kind,
        bool metalWeapon=false)
    {
        // Zero or negative damage passes through unscaled.
        if(damage<=0)return damage;
        // Percent multiplier. A role with no matching rule, or a Direct attack, stays at 100. The
        // Magnet halving needs both the metal flag and a weapon kind.
        var multiplier=role==DrawbackDamageRole.Magnet&&metalWeapon&&Weapon(kind)?50:
            role==DrawbackDamageRole.Medic&&kind==DrawbackAttackKind.Melee?80:
            role==DrawbackDamageRole.Muscle&&kind==DrawbackAttackKind.Melee?110:
            (role==DrawbackDamageRole.Brawler||role==DrawbackDamageRole.Blader)&&Ranged(kind)?80:
            role==DrawbackDamageRole.Trapper&&Ranged(kind)?90:100;
        // Multiplying in long keeps large damage times 110 from overflowing int.
        var product=(long)damage*multiplier;
        var rounded=product/100;
        var remainder=product%100;
        // Rounds half to even. 5 at 90 is 450, which gives 4 with remainder 50; 4 is even, so the
        // result is 4. 7 at 50 is 350, which gives 3, and 3 is odd, so the result is 4. 3 at 80 is
        // 240, and remainder 40 rounds down to 2.
        if(remainder>50||(remainder==50&&(rounded&1)!=0))rounded++;
        // Positive damage never falls below 1; 1 at 50 rounds to 0 and is lifted to 1. The result
        // is capped at int.MaxValue.
        return (int)Math.Min(int.MaxValue,Math.Max(1,rounded));
    }
}

internal sealed class RoleDrawbackDamageScopes<TActor,TTarget>
    where TActor:class where TTarget:class
{
    private readonly Stack<Frame> frames=new();

    internal int Count=>frames.Count;

    internal Frame Push(TActor actor,TTarget target,DrawbackAttackKind kind,bool metalWeapon=false)
    {
        var frame=new Frame{Actor=actor,Target=target,Kind=kind,MetalWeapon=metalWeapon};
        frames.Push(frame);
        return frame;
    }

    // Close by object identity, not by blindly discarding the stack top.
    internal void End(Frame frame)
    {
        if(frame==null)return;
        // If the frame is not on top, every frame is discarded, so out-of-order nesting leaves no
        // stale attribution behind.
        if(frames.Count>0&&ReferenceEquals(frames.Peek(),frame))frames.Pop();
        else frames.Clear();
    }

    internal bool Take(TTarget target,out TActor actor,out DrawbackAttackKind kind)
    {
        // Same as the four-argument overload, with the metal flag dropped.
        return Take(target,out actor,out kind,out _);
    }

    internal bool Take(TTarget target,out TActor actor,out DrawbackAttackKind kind,
        out bool metalWeapon)
    {
        // Outputs get defaults first, so on a false return the caller sees null, Direct and false.
        metalWeapon=false;
        actor=null;
        kind=DrawbackAttackKind.Direct;
        if(frames.Count==0)return false;
        var frame=frames.Peek();
        // Only the top frame is checked, and its target must be the same object as the given one,
        // not merely equal to it.
        if(frame.Consumed||frame.Actor==null||frame.Target==null||!ReferenceEquals(frame.Target,target))
            return false;
        // Marking the frame consumed means a second hit inside the same frame gets no attribution.
        frame.Consumed=true;
        actor=frame.Actor;
        kind=frame.Kind;
        metalWeapon=frame.MetalWeapon;
        return true;
    }

    internal void Clear()
    {
        frames.Clear();
    }

    /// <summary>
    /// The frame stays on the stack after Take until End pops it or the stack is cleared.
    /// </summary>
    internal sealed class Frame
    {
        internal TActor Actor;
        internal TTarget Target;
        internal DrawbackAttackKind Kind;
        internal bool Consumed;
        internal bool MetalWeapon;
    }
}
