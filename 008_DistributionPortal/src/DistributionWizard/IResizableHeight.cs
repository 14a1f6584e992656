using System;

namespace DistributionPortal
{
    /// <summary>
    /// Interface to handle height change events.
    /// </summary>
    public interface IResizableHeight
    {
        event EventHandler<ChangedEventArgs<int>> HeightChanged;
        int Height { get; set; }
    }
}
