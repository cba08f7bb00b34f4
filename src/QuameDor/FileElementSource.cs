/*
 * Values are implicit and in order: Scan 0, Realtime 1, Namecache 2 and ETW 3.
 */
namespace QuameDor
{
    public enum FileElementSource
    {
        Scan,
        Realtime,
        Namecache,
        ETW,
    }
}
