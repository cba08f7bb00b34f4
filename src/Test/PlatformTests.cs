using System.Net;
using System.Net.Http.Headers;
using MivoRia;
using Polly;
using QuameDor.http;
using Xunit;

namespace Test
{
    public class PlatformTests
    {
        private static async Task<(HttpResponseMessage, Context, int)> SendAsync(params Func<HttpResponseMessage>[] answers)
        {
            var context = new Context();
            int calls = 0;
            var response = await HttpClientPolicy.GetPolicy().ExecuteAsync(_ => Task.FromResult(answers[calls++]()), context);
            return (response, context, calls);
        }

        [Fact]
        public async Task ThrottledResponseStoresRetryAfterDelayWithoutRetrying()
        {
            var (response, context, calls) = await SendAsync(() =>
            {
                var r = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                r.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(120));
                return r;
            });

            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            Assert.Equal(1, calls);
            Assert.Equal(TimeSpan.FromSeconds(120), context["RetryAfter"]);
        }

        [Fact]
        public async Task ThrottledResponseStoresRetryAfterDate()
        {
            var at = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
            var (_, context, _) = await SendAsync(() =>
            {
                var r = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
                r.Headers.RetryAfter = new RetryConditionHeaderValue(at);
                return r;
            });

            Assert.Equal(at, context["RetryAfter"]);
        }

        [Fact]
        public async Task TransientErrorIsRetried()
        {
            var (response, context, calls) = await SendAsync(
                () => new HttpResponseMessage(HttpStatusCode.BadGateway),
                () => new HttpResponseMessage(HttpStatusCode.OK));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(2, calls);
            Assert.False(context.ContainsKey("RetryAfter"));
        }

        [Fact]
        public void VolumeNameIsNormalizedToItsMountPath()
        {
            QuameDor.FileNormalize.Init();
            var (volume, paths) = Win32Interop.GetVolumeMappings().First();

            Assert.Equal(paths[0] + "file", QuameDor.FileNormalize.NormalizeName(volume + "file"));
        }
    }
}
