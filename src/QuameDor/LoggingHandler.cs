/*
 * Logs each outgoing HTTP request and its response when the registry's HTTP trace flag is set, and
 * otherwise passes them straight through. SendAsync reads the flag once per call. If it is set,
 * one new GUID tags both log lines, so a request and its response can be matched. Bodies are
 * logged only for JSON and plain-text content; other content is logged by type and length. Header
 * text comes from FormatHeaders, which leaves out Authorization.
 */
using Serilog;

namespace QuameDor
{
    public class LoggingHandler : DelegatingHandler
    {
        readonly ILogger _logger;
        /// <summary>
        /// Trace lines are written at Fatal, the highest Serilog level, so they pass any minimum
        /// level set on the logger.
        /// </summary>
        readonly Serilog.Events.LogEventLevel _traceLogLevel = Serilog.Events.LogEventLevel.Fatal;

        public LoggingHandler(ILogger logger)
        {
            _logger = logger;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // REGISTRY enables HTTP trace via registry flag
            string? loggingRequestId = RegistryConfiguration.Instance.HttpTraceEnabled ? Guid.NewGuid().ToString() : string.Empty;
            // An empty id means tracing is off; the same test after the send keeps request and
            // response logging paired.
            if (!string.IsNullOrEmpty(loggingRequestId))
            {
                await LogRequest(request, loggingRequestId);
            }

            var response = await base.SendAsync(request, cancellationToken);

            if (!string.IsNullOrEmpty(loggingRequestId))
            {
                await LogResponse(response, loggingRequestId);
            }
            
            return response;
        }

        private async Task LogRequest(HttpRequestMessage request, string correlationId)
        {
            try
            {
                var headers = FormatHeaders(request.Headers);
                var mediaType = request.Content?.Headers?.ContentType?.MediaType;
                var contentLength = request.Content?.Headers?.ContentLength;
                var requestUri = request.RequestUri?.ToString();

                // The check uses Contains, so a type such as application/json-patch+json also
                // counts as JSON and its body is logged.
                if (IsJsonContent(mediaType) || 
                    IsTextContent(mediaType) )
                {
                    // Content cannot be null here, since a media type could only have been found
                    // through it.
                    var content = await request.Content!.ReadAsStringAsync();
                    _logger.Write(_traceLogLevel,
                        $"HTTP Request: {correlationId} {request.Method} {requestUri} Headers: {headers} ContentType: {mediaType} Content: {content}");
                }
                else
                {
                    _logger.Write(_traceLogLevel,
                        $"HTTP Request: {correlationId} {request.Method} {requestUri} Headers: {headers} ContentType: {mediaType ?? "[none]"} ContentLength: {contentLength ?? 0}");
                }
            }
            catch(Exception ex) 
            {
                // Any error while formatting or reading is logged and swallowed, so tracing never
                // stops the request from being sent.
                _logger.Write(_traceLogLevel, ex, "Exception while loging HTTP Request: " + correlationId);
            }
        }

        private async Task LogResponse(HttpResponseMessage response, string correlationId)
        {
            try
            { 
                var headers = FormatHeaders(response.Headers);
                var mediaType = response.Content?.Headers?.ContentType?.MediaType;
                var contentLength = response.Content?.Headers?.ContentLength;

                // The rule is the same as for the request: only JSON or plain-text bodies are read
                // and logged.
                if (IsJsonContent(mediaType) || IsTextContent(mediaType))
                {
                    var content = await response.Content.ReadAsStringAsync();
                    _logger.Write(_traceLogLevel,
                        $"HTTP Response: {correlationId} {response.StatusCode} Headers: {headers} ContentType: {mediaType} Content: {content}");
                }
                else
                {
                    _logger.Write(_traceLogLevel,
                        $"HTTP Response: {correlationId} {response.StatusCode} Headers: {headers} ContentType: {mediaType ?? "[none]"} ContentLength: {contentLength ?? 0}");
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed as for the request, so the response is still returned to
                // the caller.
                _logger.Write(_traceLogLevel, ex, "Exception while loging HTTP Response: " + correlationId);
            }
        }

        private static bool IsJsonContent(string? contentType) =>
            contentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) ?? false;

        private static bool IsTextContent(string? contentType) =>
            contentType?.Contains("text/plain", StringComparison.OrdinalIgnoreCase) ?? false;

        private async Task<string> TryReadContent(HttpContent? content)
        {
            if (content == null)
            {
                return "[no content]";
            }

            try
            {
                return await content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                _logger.Write(_traceLogLevel, ex, "Failed to read content");
                return "[content reading failed]";
            }
        }

        private static string FormatHeaders(System.Net.Http.Headers.HttpHeaders? headers)
        {
            if (headers == null)
            {
                return "[none]";
            }

            var list = new List<string>();
            
            // Several values of one header are joined by commas, and headers are joined by
            // comma-space; for example, Accept with two values and one Host gives Accept=a,b,
            // Host=x.
            foreach (var header in headers)
            {
                if (header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                    continue; // Skip sensitive header values

                var value = string.Join(",", header.Value);
                var formatted = $"{header.Key}={value}";
                list.Add(formatted);
            }

            // The result is also [none] when the only header present was Authorization, since it
            // was skipped.
            if (list.Count == 0)
            {
                return "[none]";
            }

            return string.Join(", ", list);
        }
    }
}
