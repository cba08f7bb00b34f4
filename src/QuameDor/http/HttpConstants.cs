namespace QuameDor.http
{
    public static class HttpConstants
    {
        /// <summary>
        /// Name of the HttpClient that talks to the cloud API (base address, user agent, policy).
        /// </summary>
        public const string ASSET_NAMED_CLIENT = "AssetClient";
    }
}
