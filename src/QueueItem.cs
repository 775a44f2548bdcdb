using System;

/// <summary>
/// A received request waiting in HttpDownloader's queues.
/// </summary>
public sealed class QueueItem
{
    /// <summary>
    /// The request's context.
    /// </summary>
    public HttpContext qb;
    /// <summary>
    /// Worker number.
    /// </summary>
    public int qc;
    /// <summary>
    /// Time the request was received.
    /// </summary>
    public DateTime qd = DateTime.Now;
    /// <summary>
    /// The request's record.
    /// </summary>
    public CrashRecord qf;
    private ContentBuffer body;

    public QueueItem(HttpContext context, int number)
    {
        qb = context;
        qc = number;
    }

    /// <summary>
    /// The request body, or null if it had none.
    /// </summary>
    public ContentBuffer qg()
    {
        return body;
    }

    public void qg(ContentBuffer value)
    {
        body = value;
    }

    /// <summary>
    /// Status code the response has now.
    /// </summary>
    public int aid()
    {
        return qb.GetResponse().GetStatusCode();
    }
}
