/*
 * Lists installation states: initializing, three detection results, applying, applied and failed.
 */
namespace GalsaRex
{
    public enum InstallationStatus
    {
        Initializing,
        DetectedAbsent,
        DetectedPresent,
        DetectedNewer,
        Applying,
        Applied,
        Failed
    }
}
