/*
 * Carries a failed Microsoft Graph call's status code and raw response body, with a message built
 * from both. The access-denied and throttling checks look at the status code and also at error
 * codes in the message text. Static helpers let callers run these checks on any Exception.
 */
using System.Net;

namespace ConnectAudit.Desktop;

internal sealed class GraphApiException : InvalidOperationException
{
    internal GraphApiException(HttpStatusCode statusCode, string? responseBody)
        : base(FormatMessage(statusCode, responseBody))
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    internal HttpStatusCode StatusCode { get; }

    internal string? ResponseBody { get; }

    /// <summary>
    /// True for 403, or for any status when the message contains accessDenied, for example an error
    /// code in a body returned with a different status.
    /// </summary>
    internal bool IsAccessDenied =>
        StatusCode == HttpStatusCode.Forbidden ||
        Message.Contains("accessDenied", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The formatted message always includes the status name, so a 429 also matches the
    /// TooManyRequests text check.
    /// </summary>
    internal bool IsThrottled =>
        StatusCode == HttpStatusCode.TooManyRequests ||
        Message.Contains("activityLimitReached", StringComparison.OrdinalIgnoreCase) ||
        Message.Contains("TooManyRequests", StringComparison.OrdinalIgnoreCase);

    internal static bool IsAccessDeniedException(Exception ex)
    {
        return ex is GraphApiException { IsAccessDenied: true };
    }

    internal static bool IsThrottledException(Exception ex)
    {
        return ex is GraphApiException { IsThrottled: true };
    }

    private static string FormatMessage(HttpStatusCode statusCode, string? responseBody)
    {
        // A 600-character body is cut to its first 500 characters plus an ellipsis, so text checks
        // on Message see only that prefix; a blank body becomes "(empty body)".
        var body = string.IsNullOrWhiteSpace(responseBody) ? "(empty body)" : responseBody.Trim();
        const int maxLength = 500;
        if (body.Length > maxLength)
        {
            body = body[..maxLength] + "…";
        }

        return $"Microsoft Graph {(int)statusCode} {statusCode}: {body}";
    }
}
