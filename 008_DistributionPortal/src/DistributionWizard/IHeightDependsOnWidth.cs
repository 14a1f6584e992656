/*
 * Contract for elements whose height is computed from a proposed width.
 */
namespace DistributionPortal
{
    public interface IHeightDependsOnWidth
    {
        int GetHeight(int proposedWidth);
    }
}
