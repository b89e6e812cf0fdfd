using System;

namespace DraleRel
{
    /// <summary>
    /// Result of the SDK start: Initialized with the server's placements, or the error that
    /// stopped it.
    /// </summary>
    public sealed class ConfigEventArgs
    {
        public ConfigEventArgs(string error)
        {
            this.Initialized = false;
            this.Error = error;
        }

        public ConfigEventArgs(bool initialized, PlacementConfig[] placements)
        {
            this.Initialized = initialized;
            this.Placements = placements;
        }

        public bool Initialized { get; private set; }
        public string Error { get; private set; }
        public PlacementConfig[] Placements { get; private set; }
    }
}
