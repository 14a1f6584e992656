/*
 * Exposes a settable Width and a WidthChanged event typed with ChangedEventArgs<int>.
 */
using System;

namespace DistributionPortal
{
    public interface IResizableWidth
    {
        event EventHandler<ChangedEventArgs<int>> WidthChanged;
        int Width { get; set; }
    }
}
