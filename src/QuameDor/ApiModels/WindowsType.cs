/*
 * Classifies Windows as CLIENT at 1 or SERVER at 2, with 0 meaning UNKNOWN.
 */
namespace QuameDor.ApiModels
{
    public enum WindowsType
    {
        UNKNOWN = 0,
        CLIENT = 1,
        SERVER = 2
    }
}
