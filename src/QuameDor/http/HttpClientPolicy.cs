using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Polly;
using Serilog;

namespace QuameDor.http
{
    /// <summary>
    /// Resilience of the cloud API client. Transient failures are retried with a growing delay. A
    /// 503 or 429 that carries Retry-After is not retried: its value goes into the Polly context
    /// as "RetryAfter" (a TimeSpan or a DateTimeOffset) so the caller can suspend communication.
    /// </summary>
    public static class HttpClientPolicy
    {
        private static readonly string _moduleName = "HttpClientPolicy";

        public const int timeoutSeconds = 100;
        public const int retryCount = 3;
        public const string RetryAfterKey = "RetryAfter";

        public static IAsyncPolicy<HttpResponseMessage> GetPolicy()
        {
            var retry = Policy<HttpResponseMessage>
                .Handle<HttpRequestException>()
                .OrResult(r => IsTransient(r.StatusCode) && GetRetryAfter(r) is null)
                .WaitAndRetryAsync(retryCount,
                    attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)),
                    (outcome, delay, attempt, context) =>
                    {
                        var reason = outcome.Exception?.Message ?? outcome.Result.StatusCode.ToString();
                        Log.Logger.Warning($"{_moduleName}: {reason}, retry {attempt} in {delay.TotalSeconds} s");
                    });

            // Hands the response on unchanged; it only records when the server asks to come back.
            var recordRetryAfter = Policy<HttpResponseMessage>
                .HandleResult(r => IsThrottled(r.StatusCode) && GetRetryAfter(r) is not null)
                .FallbackAsync(
                    (outcome, context, token) => Task.FromResult(outcome.Result),
                    (outcome, context) =>
                    {
                        context[RetryAfterKey] = GetRetryAfter(outcome.Result);
                        Log.Logger.Warning($"{_moduleName}: {outcome.Result.StatusCode}, server asks to retry after {context[RetryAfterKey]}");
                        return Task.CompletedTask;
                    });

            return Policy.WrapAsync(recordRetryAfter, retry);
        }

        private static bool IsThrottled(HttpStatusCode code) =>
            code == HttpStatusCode.ServiceUnavailable || code == HttpStatusCode.TooManyRequests;

        private static bool IsTransient(HttpStatusCode code) =>
            (int)code >= 500 || code == HttpStatusCode.RequestTimeout || code == HttpStatusCode.TooManyRequests;

        private static object? GetRetryAfter(HttpResponseMessage response)
        {
            var retryAfter = response.Headers.RetryAfter;
            if (retryAfter?.Delta is TimeSpan delta)
            {
                return delta;
            }
            if (retryAfter?.Date is DateTimeOffset date)
            {
                return date;
            }
            return null;
        }
    }
}
