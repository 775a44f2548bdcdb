/*
 * Holds one log message. Each constructor calls Initialize, which stamps CreatedAt and UpdatedAt
 * with one local time, sets the subject and body, and clears Category before any category or
 * detail argument is assigned.
 */
using System;

public sealed class LogEntry
{
    public DateTime CreatedAt = DateTime.MinValue;
    public DateTime UpdatedAt = DateTime.MinValue;
    public string Subject = string.Empty;
    public string Sender = string.Empty;
    public string Recipient = string.Empty;
    public string Body = string.Empty;
    public string Category = string.Empty;
    public string Detail = string.Empty;

    public LogEntry()
    {
        Initialize("", "");
    }
    public LogEntry(string subject, string body)
    {
        Initialize(subject, body);
    }
    public LogEntry(string subject, string body, string category)
    {
        Initialize(subject, body);
        // This must come after Initialize, because Initialize clears Category and would erase the
        // value.
        Category = category;
    }
    public LogEntry(string subject, string body, string category, string detail)
    {
        Initialize(subject, body);
        Category = category;
        Detail = detail;
    }
    protected void Initialize(string subject, string body)
    {
        CreatedAt = DateTime.Now;
        // Copying CreatedAt instead of reading DateTime.Now again keeps both stamps identical.
        UpdatedAt = CreatedAt;
        Subject = subject;
        Body = body;
        Category = string.Empty;
    }
}
