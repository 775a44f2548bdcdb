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

/// <summary>
/// The HTTP status codes HttpDownloader answers with.
/// </summary>
public enum HttpStatus
{
    OK = 200,
    BadRequest = 400,
    Unauthorized = 401,
    Forbidden = 403,
    NotFound = 404,
    InternalServerError = 500
}
