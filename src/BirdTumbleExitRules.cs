/*
 * A one-shot timer that starts at construction. Step returns 0 while waiting 0.2 seconds and 1
 * once after that. It returns -1 when flight stops, when the bird moves, when the times are
 * invalid or after it has already finished. Once it has finished it only returns -1.
 */
namespace GuestMedic
{
    internal sealed class BirdTumbleExitRules
    {
        internal const double InputSettleSeconds=.2;
        readonly double started; bool finished;
        internal BirdTumbleExitRules(double now){started=now;}
        internal int Step(double now,bool activeFlight,bool moving)
        {
            if(finished)return -1;
            if(!activeFlight || moving || double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(started) || double.IsInfinity(started) || now<started){finished=true;return -1;}
            if(now<started+InputSettleSeconds)return 0;
            finished=true;return 1;
        }
    }
}
