/*
 * Wraps one HttpClient for the agent's three calls to the print server: fetching jobs, and posting
 * a job as done or as failed. All three go through SendAsync. SendAsync builds the absolute URL
 * from BaseUrl and checks it with PrintConnectionPolicy before it attaches the bearer token. It
 * turns any redirect or non-success status into an HttpRequestException, so callers only get a
 * body on a 2xx reply. The handler is built once with automatic redirects off, and disposing this
 * object disposes the client.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EldeZa.PrintAgent;

namespace PrintAgentWin;

/// <summary>
/// Talks to the print server: fetches claimed jobs and reports each as done or failed. The key is
/// sent only to endpoints PrintConnectionPolicy allows, and redirects are never followed.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly AgentConfig _config;
    private readonly HttpClient _http;

    public ApiClient(AgentConfig config)
    {
        _config = config;
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // An invalid certificate is accepted only when IgnoreTlsErrors is set; the endpoint policy
        // then allows https on loopback only.
        if (config.IgnoreTlsErrors)
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<JobsResponse> GetJobsAsync(CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Get, "api/print-agent/jobs", null, ct).ConfigureAwait(false);
        // A body of literal JSON null deserializes to null and is replaced by an empty
        // JobsResponse.
        return JsonSerializer.Deserialize<JobsResponse>(body) ?? new JobsResponse();
    }

    public Task MarkDoneAsync(long jobId, CancellationToken ct)
        => SendAsync(HttpMethod.Post, $"api/print-agent/jobs/{jobId}/done", null, ct);

    public Task MarkFailedAsync(long jobId, string error, CancellationToken ct)
        => SendAsync(
            HttpMethod.Post,
            $"api/print-agent/jobs/{jobId}/fail",
            JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = error ?? "" }),
            ct);

    private async Task<string> SendAsync(HttpMethod method, string relativePath, string? jsonBody, CancellationToken ct)
    {
        var uri = new Uri((_config.BaseUrl ?? "").Trim().TrimEnd('/') + "/" + relativePath, UriKind.RelativeOrAbsolute);
        // The check runs before the Authorization header is set, so a refused URL never gets the
        // token.
        if (!PrintConnectionPolicy.IsSafeEndpoint(uri, _config.IgnoreTlsErrors))
            throw new InvalidOperationException("Refusing to send the agent key to an unsafe endpoint: " + uri);

        using var request = new HttpRequestMessage(method, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.Token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (jsonBody != null)
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var code = (int)response.StatusCode;
        // With AllowAutoRedirect off, a 3xx reply arrives here as a normal response and is thrown
        // instead of followed, so the token never goes to the Location target.
        if (code >= 300 && code < 400)
            throw new HttpRequestException($"Redirect refused: {code} {method} {uri} -> {response.Headers.Location}");
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new HttpRequestException($"Unauthorized (401): the server rejected the agent token ({method} {uri}).");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {code} {response.ReasonPhrase} for {method} {uri}.");

        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();
}
