using System;

namespace BraroRix.Models
{
    public static class AppConfig
    {
        /// <summary>
        /// The BraroRix server's address, from BRARORIX_API_URL; the stand-in server's address by default
        /// </summary>
        public static string ApiBaseUrl => (Environment.GetEnvironmentVariable("BRARORIX_API_URL") ?? "http://localhost:5080").TrimEnd('/');

        /// <summary>
        /// How long a subscription status is cached
        /// </summary>
        public static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

        /// <summary>
        /// How long the subscription plans are cached
        /// </summary>
        public static readonly TimeSpan PlansCacheDuration = TimeSpan.FromMinutes(30);
    }
}
