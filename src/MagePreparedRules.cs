/*
 * Holds one prepared mage spell and yields it once on each rising edge of `wide` while allowed.
 * `Observe` returns the pending spell, or -1, and clears it.
 */
using System.Collections.Generic;
using UnityEngine;
namespace GuestMedic {
 internal sealed class MagePreparedRules {
  private bool observed,previous;
  private int pending=-1;
  internal int Spell { get; private set; } = -1;
  internal void Clear() { Spell=pending=-1; observed=previous=false; }
  internal void Set(int spell,bool? wide) {
   if(!MageRules.IsMageSpell(spell)) return;
   Spell=spell; pending=-1; observed=wide.HasValue; previous=wide.GetValueOrDefault();
  }
  internal int Observe(bool allowed,bool? wide) { Capture(allowed,wide); int result=pending; pending=-1; return result; }
  internal void Capture(bool allowed,bool? wide) {
   if(!allowed||!wide.HasValue) { observed=false; pending=-1; return; }
   bool current=wide.Value;
   // The first known reading only sets the baseline, so a press already held never fires.
   if(!observed) { previous=current; observed=true; return; }
   bool rising=current&&!previous; previous=current;
   if(rising) pending=Spell;
  }
 }
}
