using System.Net;

namespace BraroRix.Models
{
    /// <summary>
    /// Result of a call to the BraroRix server: the server's { success, data, error } envelope plus the HTTP status
    /// </summary>
    public class ApiResponse<T>
    {
        public bool Success { get; set; }
        public T Data { get; set; }
        public string Error { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string RawContent { get; set; }
    }
}
