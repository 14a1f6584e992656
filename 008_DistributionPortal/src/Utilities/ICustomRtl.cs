namespace DistributionPortal
{
    /// <summary>
    /// Marks a control that lays out its own children for right-to-left; RtlConverter does not convert its children.
    /// </summary>
    public interface ICustomRtl
    {
    }
}
