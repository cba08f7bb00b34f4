/*
 * The explicit status numbers skip 3 and 4, and MAX at 6 sits one above DISABLED.
 */
namespace QuameDor
{
    public enum BackscanStatus
    {
        UNSPECIFIED = 0,
        COMPLETE = 1,
        IN_PROGRESS = 2,
        DISABLED = 5,
        MAX = 6
    }
}
