using System.Reflection;

namespace BraroRix.Services
{
    public class VersionService
    {
        public static VersionService Instance { get; } = new VersionService();

        private VersionService()
        {
        }

        /// <summary>
        /// The version of this program's assembly
        /// </summary>
        public string GetCurrentVersion()
        {
            return typeof(VersionService).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
        }
    }
}
