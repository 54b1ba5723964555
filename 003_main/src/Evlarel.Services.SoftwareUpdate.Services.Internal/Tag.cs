/*
 * Carries one manifest name/value pair, each string bounded by a MaxStringSize of 512.
 */
namespace Evlarel.Services.SoftwareUpdate.Services.Internal
{
    
    /// <summary>
    /// Name/value tag of a manifest
    /// </summary>
    public struct Tag
    {
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Name;
        [global::Evlarel.Base.Rsc.Commons.Services.MaxStringSizeAttribute(512)]
        public string Value;
    }
}
