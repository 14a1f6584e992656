/*
 * Lists the environments a run may target; NotSet is the zero default.
 */
namespace DistributionPortal
{
    public enum ExecutionContext
    {
        NotSet,
        Dev,
        Test,
        Staging,
        Prod,
        OldProd
    }
}
