/*
 * Two implicit values, with the unspecified default at 0 and EtwEventsDisable at 1.
 */
namespace QuameDor.ApiModels
{
    public enum ETWOverrides
    {
        UnspecifiedEtwOverride,
        EtwEventsDisable,
    }
}
