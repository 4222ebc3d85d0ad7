using System.Net;

namespace obviVel.Core.Services;

/// <summary>
/// HTTP 4xx/5xx 응답 본문 메시지를 그대로 전달하는 예외입니다.
/// </summary>
public class BackendApiException : Exception
{
    /// <summary>
    /// Lets callers tell, for example, 401 apart from 500 without parsing the message.
    /// </summary>
    public HttpStatusCode StatusCode { get; }

    public BackendApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
