/*
 * Quotes and charges a fee for one owner per scene. RecordDamage accumulates lost health per owner
 * until the scene is queued. Queue then fixes the quote and locks further damage and queueing for
 * that scene. ObserveShop starts a five-second wait once the shop reports ready. TryCharge then
 * sets Paid, Speech words it, and Announced ends the pending state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GuestMedic
{
    // Damage is tracked per owner for each stage; every 200 points add one
    // thousand to the quoted fee, up to thirty thousand.
    internal sealed class GunKataFeeRules
    {
        /// <summary>
        /// queuedScene survives BeginStage and is cleared only by Reset. After a Queue, that scene
        /// ignores later damage and queues.
        /// </summary>
        int stage = int.MinValue, queuedScene = int.MinValue;
        readonly Dictionary<string, long> damage = new Dictionary<string, long>();
        double shopDue = double.NaN;
        bool charged;
        internal bool Pending { get; private set; }
        internal string Owner { get; private set; }
        internal int Paid { get; private set; }
        internal int Quoted { get; private set; }
        internal long Damage(string owner)
        { long value; return owner != null && damage.TryGetValue(owner, out value) ? value : 0L; }

        internal void BeginStage(int scene)
        { if(stage==scene)return; stage=scene; damage.Clear(); Pending=charged=false; shopDue=double.NaN; Owner=null; Paid=Quoted=0; }

        internal void RecordDamage(int scene,string owner,int lostHealth)
        {
            if(string.IsNullOrEmpty(owner)||lostHealth<=0||scene==queuedScene)return;
            // Each owner is capped at 6000, which at 200 per thousand is exactly the
            // thirty-thousand ceiling.
            BeginStage(scene); damage[owner]=Math.Min(6000L,Damage(owner)+lostHealth);
        }

        internal bool Queue(int scene,string owner,int baseThousands,bool success)
        {
            if(!success||string.IsNullOrEmpty(owner)||scene==queuedScene)return false;
            // Only 0..5 thousand is accepted as the base.
            if(baseThousands<0||baseThousands>5)throw new ArgumentOutOfRangeException(nameof(baseThousands));
            BeginStage(scene); queuedScene=scene; Owner=owner;
            // Example: base 2 with 1000 damage gives 2 + 1000/200 = 7 thousand. Integer division
            // drops partial 200s.
            Quoted=(int)Math.Min(30L,baseThousands+Damage(owner)/200L);
            Paid=0; Pending=true; charged=false; shopDue=double.NaN; return true;
        }

        // Keep the charge pending until the shop has been ready for five seconds.
        internal void ObserveShop(bool ready,double now)
        {
            if(!Pending||charged)return;
            if(!ready){shopDue=double.NaN;return;}
            if(double.IsNaN(now)||double.IsInfinity(now))return;
            // The due time is set on the first ready report only. A not-ready report clears it and
            // restarts the five seconds.
            if(double.IsNaN(shopDue))shopDue=now+5d;
        }

        internal bool TryCharge(int balance,double now)
        {
            if(!Pending||charged||double.IsNaN(shopDue)||double.IsNaN(now)||now<shopDue||balance<0)return false;
            // Paid is the smaller of balance and Quoted, in the same units, and can only be
            // charged once per queue.
            Paid=Math.Min(balance,Quoted); charged=true; return true;
        }

        internal string Speech(bool ja)
        { string amount="$"+(Paid*1000L).ToString("N0",CultureInfo.InvariantCulture);
          return ja?amount+"は報酬として貰っておいた":"I took "+amount+" as my payment."; }
        internal void Announced() { Pending=false; }
        internal void Reset()
        { stage=queuedScene=int.MinValue; damage.Clear(); Pending=charged=false; Owner=null; Paid=Quoted=0; shopDue=double.NaN; }
    }
}
