using System;
using System.Collections.Generic;

namespace BraroRix.Models
{
    public class LoginResponse
    {
        public string Token { get; set; }
    }

    public class DemoSessionResponse
    {
        public string SessionId { get; set; }
        public bool IsDemoSession { get; set; }
        public int DurationMinutes { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string Message { get; set; }
        public DemoRestrictions Restrictions { get; set; }
    }

    public class DemoRestrictions
    {
        public int? MaxTokensPerResponse { get; set; }
    }

    public class DemoStatusResponse
    {
        public int RemainingMinutes { get; set; }
    }

    public class RestartSessionResponse
    {
        public string SessionId { get; set; }
        public bool DocumentsPreserved { get; set; }
        public List<string> DocumentTypes { get; set; }
    }

    public class VersionMismatchResponse
    {
        public string Error { get; set; }
        public string ClientVersion { get; set; }
        public string ServerVersion { get; set; }
        public string MinimumClientVersion { get; set; }
        public bool UpgradeRequired { get; set; }
        public string UpgradeUrl { get; set; }
    }

    public class EmbeddingData
    {
        public float[] Embedding { get; set; }
        public string OriginalText { get; set; }
        public string DocumentType { get; set; }
        public int ChunkIndex { get; set; }
        public int TotalChunks { get; set; }
        public int EmbeddingDimension { get; set; }
        public string DocumentName { get; set; }
    }

    public class EmbeddingUploadResponse
    {
    }
}
