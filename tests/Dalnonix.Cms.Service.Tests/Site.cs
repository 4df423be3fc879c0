// The example host in process, with its seeded site, for requests as a user sends them.
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Cms.Service.Tests;

public sealed class Site : IDisposable
{
    /// <summary>
    /// Each Site builds its own host from Program, and Get resolves services from that same host.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory = new();

    /// <summary>
    /// A null user sends no X-User header; otherwise the name is sent in X-User, and it defaults to
    /// admin.
    /// </summary>
    public HttpClient Client(string? user = "admin")
    {
        var client = _factory.CreateClient();
        if (user is not null)
        {
            client.DefaultRequestHeaders.Add("X-User", user);
        }

        return client;
    }

    public T Get<T>() where T : notnull => _factory.Services.GetRequiredService<T>();

    public async Task<(int Status, JsonElement Body)> Send(HttpMethod method, string path, object? body = null, string? user = "admin")
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await Client(user).SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body yields a default JsonElement; Clone keeps the element usable apart from
        // the parsed document.
        return ((int)response.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default);
    }

    /// Polls the publish job until it has stopped running.
    public async Task<JsonElement> WaitForJob(string changeset, string jobKey)
    {
        for (var i = 0; ; i++)
        {
            var (status, job) = await Send(HttpMethod.Get, $"/internal/changesets/{changeset}/publish-jobs/{jobKey}");
            Assert.Equal(200, status);
            // Returns once the state is anything but running, or when i reaches 101 after 101
            // waits of 20 ms, so a stuck job comes back still running instead of looping forever.
            if (job.GetProperty("state").GetString() != "running" || i > 100)
            {
                return job;
            }

            await Task.Delay(20);
        }
    }

    public async Task<JsonElement> Publish(string changeset, string query = "")
    {
        // Publishing must answer 202 with a jobKey; that job is then polled until it stops
        // running.
        var (status, queued) = await Send(HttpMethod.Post, $"/internal/changesets/{changeset}:publish{query}");
        Assert.Equal(202, status);
        return await WaitForJob(changeset, queued.GetProperty("jobKey").GetString()!);
    }

    public void Dispose() => _factory.Dispose();
}
