namespace QuameDor.EventSources;

using System.Net.Http.Json;
using Serilog;

using static MivoRia.SwellCommon;

public sealed partial class ActionsEventSource
{
    /// <summary>
    /// Reports an action's outcome to the server; failures are logged and return false.
    /// </summary>
    private async Task<bool> PostActionResult(HttpClient client, string assetId, long actionId, string status, string message)
    {
        try
        {
            var response = await client.PostAsJsonAsync(
                GetAssetAPI() + "/v1/assets/" + assetId + "/actions/" + actionId + "/result",
                new { status, message }, Token);
            if (response.IsSuccessStatusCode)
            {
                return true;
            }
            Log.Logger.Error($"{_moduleName}: Posting result {status} for action {actionId} failed, {response.StatusCode}");
        }
        catch (Exception ex)
        {
            Log.Logger.Error($"{_moduleName}: Exception posting result for action {actionId}: {ex.Message}");
        }
        return false;
    }
}
