namespace QuameDor
{
    /// <summary>
    /// Values shared by the workers.
    /// </summary>
    public static class GlobalVariables
    {
        public const int MILLISECONDS_PER_SECOND = 1000;
    }
}
