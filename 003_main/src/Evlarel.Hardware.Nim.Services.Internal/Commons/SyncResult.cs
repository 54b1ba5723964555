/*
 * Pairs a name, size-capped at 128, with an in-sync flag.
 */
using Evlarel.Base.Rsc.Commons.Services;

namespace Evlarel.Hardware.Nim.Services.Internal

{
    public struct SyncResult
    {
        [MaxStringSize(128)]
        public string name;
        public bool inSync;
    }
}
