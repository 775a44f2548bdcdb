using System;

/// <summary>
/// A received request waiting in HttpDownloader's queues.
/// </summary>
public sealed class QueueItem
{
    /// <summary>
    /// The request's context.
    /// </summary>
    public HttpContext Context;
    /// <summary>
    /// Worker number.
    /// </summary>
    public int Number;
    /// <summary>
    /// Time the request was received.
    /// </summary>
    public DateTime ReceivedAt = DateTime.Now;
    /// <summary>
    /// The request's record.
    /// </summary>
    public CrashRecord Record;
    private ContentBuffer body;

    public QueueItem(HttpContext context, int number)
    {
        Context = context;
        Number = number;
    }

    /// <summary>
    /// The request body, or null if it had none.
    /// </summary>
    public ContentBuffer GetBody()
    {
        return body;
    }

    public void SetBody(ContentBuffer value)
    {
        body = value;
    }

    /// <summary>
    /// Status code the response has now.
    /// </summary>
    public int GetStatusCode()
    {
        return Context.GetResponse().GetStatusCode();
    }
}
