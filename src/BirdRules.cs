/*
 * Tracks a player's stat value that includes a temporary bonus so saves can strip it, and times a
 * limited airborne window. BirdBonus reads the player's entry from a shared dictionary, and
 * ForSave returns a copy with the bonus taken off. BirdFlightRules.Step is called repeatedly with
 * the current time. It opens a window when the player is airborne, eligible and moving forward,
 * and ends it only after 0.15 seconds on the ground.
 */
using System;
using System.Collections.Generic;

namespace GuestMedic
{
    internal sealed class BirdBonus
    {
        internal readonly string Player;
        internal readonly Dictionary<string,int> Values;
        internal readonly int Amount;
        internal BirdBonus(string player,Dictionary<string,int> values,int amount)
        {
            Player=player;Values=values;Amount=amount;
        }
        internal int Current
        {
            get { int value; return Values.TryGetValue(Player,out value)?value:0; }
        }
        internal int WithoutBonus
        {
            // Clamped at zero, so a stored 2 with a bonus of 3 yields 0, not -1.
            get { return Math.Max(0,Current-Amount); }
        }
        internal Dictionary<string,int> ForSave()
        {
            Dictionary<string,int> copy=
                new Dictionary<string,int>(Values);
            // Only an existing entry is rewritten, and the live dictionary is left unchanged.
            if(copy.ContainsKey(Player)) copy[Player]=WithoutBonus;
            return copy;
        }
        internal static int WingsBonus(int purchased,int target)
        {
            // Example: 1 purchased toward a target of 3 gives a bonus of 2; at or above the target
            // it gives 0.
            return Math.Max(0,target-purchased);
        }
    }

    internal sealed class BirdFlightRules
    {
        private double deadline=double.NaN;
        private double groundedSince=double.NaN;
        internal double Remaining(double now)
        {
            return double.IsNaN(deadline) ? 0 : Math.Max(0,deadline-now);
        }
        internal void Reset()
        {
            deadline=groundedSince=double.NaN;
        }
        internal bool Step(double now,bool grounded,bool eligible,bool forward,
            double seconds)
        {
            if(double.IsNaN(now) || double.IsInfinity(now) ||
                double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds<=0)
                return false;
            if(grounded)
            {
                if(double.IsNaN(groundedSince)) groundedSince=now;
                // Ground contacts shorter than 0.15 seconds keep the deadline, so the window
                // survives a brief touch.
                if(now-groundedSince>=0.15)
                    deadline=double.NaN;
                return false;
            }
            groundedSince=double.NaN;
            if(!eligible || !forward) return false;
            // The deadline is set once per airborne stretch, and later calls return true until now
            // reaches it.
            if(double.IsNaN(deadline)) deadline=now+seconds;
            return now<deadline;
        }
    }
}
