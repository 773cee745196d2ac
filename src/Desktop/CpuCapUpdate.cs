/*
 * Defines three named outcomes that a CPU cap update can have.
 */
namespace SpareMesh.Desktop {
    internal enum CpuCapUpdate {
        Applied,
        PreviousRetained,
        Unverified
    }
}
