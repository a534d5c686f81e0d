    /*
     * Describes how a data submission turned out, with factory methods that set the retry decision
     * for each kind of failure so callers can branch on ShouldRetry and RetryAfter. Server,
     * rate-limit and network failures are marked retryable, while client and authentication
     * failures are not.
     */
    using System;
    using System.Net;

    namespace MeldeTro.Agent.Core.Communication;

    /// <summary>
    /// Result of a data submission attempt
    /// </summary>
    public record DataSubmissionResult
    {
        public bool Success { get; init; }
        /// <summary>
        /// Left null by Ok() and NetworkError, where no HTTP status is recorded.
        /// </summary>
        public HttpStatusCode? StatusCode { get; init; }
        public string? ErrorMessage { get; init; }
        public bool ShouldRetry { get; init; }
        /// <summary>
        /// Only RateLimited fills this; null elsewhere means no wait time is given.
        /// </summary>
        public TimeSpan? RetryAfter { get; init; }

        public static DataSubmissionResult Ok() => new() { Success = true };

        public static DataSubmissionResult ServerError(HttpStatusCode status, string? message = null)
            => new()
            {
                Success = false,
                StatusCode = status,
                ErrorMessage = message ?? $"Server error: {status}",
                ShouldRetry = true
            };

        public static DataSubmissionResult ClientError(HttpStatusCode status, string? message = null)
            => new()
            {
                Success = false,
                StatusCode = status,
                ErrorMessage = message ?? $"Client error: {status}",
                ShouldRetry = false
            };

        public static DataSubmissionResult RateLimited(TimeSpan retryAfter)
            => new()
            {
                Success = false,
                StatusCode = HttpStatusCode.TooManyRequests,
                ErrorMessage = "Rate limited",
                ShouldRetry = true,
                RetryAfter = retryAfter
            };

        public static DataSubmissionResult NetworkError(string message)
            => new()
            {
                Success = false,
                ErrorMessage = message,
                ShouldRetry = true
            };

        /// <summary>
        /// Reports 401 with ShouldRetry false, so a plain resend is not suggested.
        /// </summary>
        public static DataSubmissionResult AuthenticationRequired()
            => new()
            {
                Success = false,
                StatusCode = HttpStatusCode.Unauthorized,
                ErrorMessage = "Authentication required - token may have expired",
                ShouldRetry = false
            };
    }
