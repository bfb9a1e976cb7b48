/*
 * Keeps one float per owner string; Remember overwrites an owner's earlier value, and TryGet
 * reports whether one exists.
 */
using System.Collections.Generic;

namespace GuestMedic {
    internal sealed class BladerEnergyCarry {
        private readonly Dictionary<string, float> values = [];
        public void Remember(string owner, float value) => values[owner] = value;
        public bool TryGet(string owner, out float value) => values.TryGetValue(owner, out value);
        public void Clear() => values.Clear();
    }
}
