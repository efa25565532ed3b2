/*
 * States reported by GetState, including the transitional Unloading and Loading phases.
 */
namespace Elretra.Pcmover.LoadContracts
{
    public enum LoadState
    {
        Unloading,
        Unloaded,
        Loading,
        Loaded
    }
}
