namespace Pelriza.ImmersiveVisor.PostProcessing;

/// <summary>
/// What the effects' shaders draw; sent to them as its integer value.
/// </summary>
public enum ViewMode
{
    Image,
}
