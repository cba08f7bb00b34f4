/*
 * Fetches the asset's policy from the server when a policy request event arrives and republishes
 * it on the bus as a PolicyEvent. Receive accepts only an exact PolicyRequestEvent, and only when
 * PolicyRequestEnabled is set. QueryPolicyAsync then sends a GET, deserializes the body,
 * dispatches the policy and stores its environment id if none is stored yet. The result is true
 * only when a policy was parsed and dispatched.
 */
namespace QuameDor.EventSources;

using Polly;
using Serilog;
using MivoRia;

using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using QuameDor;
using QuameDor.ApiModels;
using QuameDor.Events;
using QuameDor.http;

public sealed class PolicyEventSource : EventConsumers.IEventConsumer, IEventSource
{
    private static readonly string _moduleName = "PolicyService";
    private readonly IHttpClientFactory _factory;
    private readonly Configuration _configuration;
    private readonly EventBus _bus;
    public CancellationToken Token { get; set; }

    public PolicyEventSource(IHttpClientFactory httpClientFactory, EventBus bus)
    {
        _factory = httpClientFactory;
        _configuration = RegistryConfiguration.Instance;
        _bus = bus;

        _bus.RegisterConsumer(this, (int)EventID.POLICY_REQUEST_EVENT);
    }

    public async Task<bool> QueryPolicyAsync()
    {
        var httpClient = _factory.CreateClient(HttpConstants.ASSET_NAMED_CLIENT);
        Log.Information($"{_moduleName}: Querying policy from {httpClient.BaseAddress}");
        HttpResponseMessage policyResponse;
        try
        {
            // The relative path resolves against the named client's BaseAddress. No Token is
            // passed, so this request cannot be cancelled, and transport failures are logged at
            // information level.
            policyResponse = await httpClient.GetAsync("/v1/assets/" + _configuration.GetAssetId() + "/policy");
        }
        catch (Exception ex)
        {
            Log.Information(_moduleName + ": Unable to query policy: " + ex.Message);
            return false;
        }

        // Disposed with its content on every return below.
        using var response = policyResponse;

        if (!policyResponse.IsSuccessStatusCode)
        {
            // The error body is read before the using declaration disposes the response.
            var errString = await policyResponse.Content.ReadAsStringAsync(Token);
            Log.Error($"{_moduleName}: Get policy API returned response code: {policyResponse.StatusCode}: {errString}");
            return false;
        }

        Log.Information(_moduleName + ": Get policy API call successful");

        AssetPolicy assetPolicy;
        try
        {
            assetPolicy = await policyResponse.Content.ReadFromJsonAsync<AssetPolicy>(cancellationToken: Token);
        }
        catch (Exception ex)
        {
            Log.Error(_moduleName + ": Error de-serializing policy: " + ex.Message);
            return false;
        }

        // A JSON null body deserializes to null, which returns false without dispatching anything.
        if (assetPolicy != null)
        {
            PerformanceCounters.Increment(PerformanceCounters.CounterType.PolicyUpdates);
            await _bus.DispatchEvent(new PolicyEvent { Policy = assetPolicy });

            try
            {
                string currentEnvId = _configuration.GetEnvId();

                // An environment id is written only when none is stored or the stored one is
                // empty, so later policies never replace it. A storage failure is logged, and the
                // method still returns true because the policy was already dispatched.
                if (string.IsNullOrEmpty(currentEnvId))
                {
                    Log.Verbose(_moduleName + ": Storing EnvId via Policy: " + assetPolicy.EnvironmentId);
                    _configuration.SetValue(Configuration._envIdName, assetPolicy.EnvironmentId);
                }
            }
            catch (Exception ex)
            {
                Log.Error(_moduleName + ": Unable to store EnvId via Policy: " + ex.Message);
            }

            return true;
        }

        return false;
    }

    public Task<bool> Receive(IEvent e)
    {
        if (e.GetType() != typeof(PolicyRequestEvent))
        {
            return Task.FromResult(false);
        }

        if (!_configuration.SubsystemConfiguration.PolicyRequestEnabled)
        {
            Log.Information($"{_moduleName}: Skiping policy query request");
            return Task.FromResult(false);
        }

        return QueryPolicyAsync();
    }
}
