/*
 * Outcome codes returned by the load service's Load, LoadFrom and Unload operations.
 */
namespace Elretra.Pcmover.LoadContracts
{
    public enum LoadResult
    {
        Success,
        BadState,
        LaunchError,
        InvalidUri,
        UnexpectedError
    }
}
