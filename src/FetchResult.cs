/// <summary>
/// Outcome of a fetch, as HttpDownloader maps it to and from HTTP status codes.
/// </summary>
public enum FetchResult
{
    Ok,
    NotFound,
    BadRequest,
    Forbidden,
    ServerError,
    Unauthorized
}
