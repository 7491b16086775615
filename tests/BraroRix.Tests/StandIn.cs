using System.Net.Http;
using BraroRix.Server;
using BraroRix.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

// ProxyClient is one instance for the whole program, and the stand-in keeps one state: tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroRix.Tests
{
    /// <summary>
    /// Hosts the stand-in BraroRix server on a free 127.0.0.1 port and points ProxyClient at it before its first use
    /// </summary>
    internal static class StandIn
    {
        public const string Email = "candidate@example.com";
        public const string Password = "Interview-Pass-1";

        private static readonly Lazy<HttpClient> _server = new Lazy<HttpClient>(() =>
        {
            var app = StandInServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
            app.StartAsync().GetAwaiter().GetResult();
            var url = app.Urls.First();
            Environment.SetEnvironmentVariable("BRARORIX_API_URL", url);
            return new HttpClient { BaseAddress = new Uri(url) };
        });

        /// <summary>A client of the stand-in that is not ProxyClient: another device, or the test-only endpoints</summary>
        public static HttpClient Http => _server.Value;

        public static string Url => Http.BaseAddress!.ToString().TrimEnd('/');

        public static ProxyClient Client
        {
            get
            {
                _ = _server.Value;
                return ProxyClient.Instance;
            }
        }

        /// <summary>An unpaid account with no card on file, signed in through ProxyClient</summary>
        public static async Task<ProxyClient> SignedInAsync()
        {
            (await Http.PostAsync("/test/reset", null)).EnsureSuccessStatusCode();
            var login = await Client.LoginAsync(Email, Password);
            Assert.True(login.Success, login.Error);
            return Client;
        }

        /// <summary>Finishes a checkout or card-setup page as the customer would</summary>
        public static async Task CompleteSessionAsync(string sessionId)
        {
            (await Http.PostAsync($"/test/complete-session/{sessionId}", null)).EnsureSuccessStatusCode();
        }

        /// <summary>Signed in, a card on file and a demo session started, as the demo card leads to it</summary>
        public static async Task<ProxyClient> InDemoSessionAsync()
        {
            var client = await SignedInAsync();
            var setup = await client.SetupCardForDemoAsync();
            await CompleteSessionAsync(setup.Data.SessionId);
            var demo = await client.StartDemoSessionAsync();
            Assert.True(demo.Success, demo.Error);
            return client;
        }
    }
}
