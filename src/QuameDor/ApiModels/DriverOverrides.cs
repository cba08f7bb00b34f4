/*
 * Three driver override choices with implicit values 0, 1 and 2, so their order matters.
 */
namespace QuameDor.ApiModels
{
    public enum DriverOverrides
    {
        UnspecifiedDriverOverride,
        DriverDisable,
        DriverEnable
    }
}
