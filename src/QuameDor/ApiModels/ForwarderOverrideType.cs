/*
 * The members share names with the two override enums, and their implicit values run 0 to 2.
 */
namespace QuameDor.ApiModels
{
    public enum ForwarderOverrideType
    {
        ForwarderOverrideUnspecified,
        DriverOverrides,
        ETWOverrides
    }
}
