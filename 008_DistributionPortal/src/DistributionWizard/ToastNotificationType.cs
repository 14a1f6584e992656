/*
 * Severity categories for toast notifications: info, warning, error and success.
 */
namespace DistributionPortal
{
    public enum ToastNotificationType
    {
        Info,
        Warning,
        Error,
        Success
    }
}
