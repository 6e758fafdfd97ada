/*
 * Wraps a ViewMode value as a volume parameter with an override flag, as VisorCrack's viewMode
 * uses.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Pelriza.ImmersiveVisor.PostProcessing
{
    [System.Serializable]
    public sealed class ViewModeParameter : VolumeParameter<ViewMode>
    {
        public ViewModeParameter(ViewMode value, bool overrideState = false)
            : base(value, overrideState) { }
    }
}
