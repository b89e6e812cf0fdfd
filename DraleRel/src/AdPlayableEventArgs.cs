/*
 * Immutable payload telling whether a placement currently has a playable ad.
 */
using System;
using System.Runtime.InteropServices;

namespace DraleRel
{
    public sealed partial class AdPlayableEventArgs : IAdPlayableEventArgsClass
    {
        public bool AdPlayable { get; private set; }
        public string Placement { get; private set; }

        public AdPlayableEventArgs([In] bool adPlayable, [In] string placement)
        {
            this.AdPlayable = adPlayable;
            this.Placement = placement;
        }

        public override string ToString()
        {
            // Example output: "AdPlayableEventArgs Placement: home; Playable: True".
            return String.Format("AdPlayableEventArgs Placement: {0}; Playable: {1}", Placement, AdPlayable);
        }
    }
}
