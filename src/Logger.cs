using System;

/// <summary>
/// Writes the service's log lines to the console, from the level set here up.
/// </summary>
public static class Logger
{
    /// <summary>
    /// Log levels, least severe first.
    /// </summary>
    public enum ch
    {
        Debug,
        Trace,
        Info,
        Warning,
        Error
    }

    private static readonly ch level = ch.Info;

    /// <summary>
    /// True if messages of the given level are written.
    /// </summary>
    public static bool alw(ch wanted)
    {
        return wanted >= level;
    }

    /// <summary>
    /// True if every message, debug ones included, is written.
    /// </summary>
    public static bool ze()
    {
        return alw(ch.Debug);
    }

    /// <summary>
    /// The lowest level written.
    /// </summary>
    public static ch alt()
    {
        return level;
    }

    public static void zq(string message)
    {
        Write(ch.Debug, message);
    }

    public static void zt(string message)
    {
        Write(ch.Debug, message);
    }

    public static void zr(string message)
    {
        Write(ch.Trace, message);
    }

    public static void zp(string message)
    {
        Write(ch.Info, message);
    }

    public static void zl(string message)
    {
        Write(ch.Warning, message);
    }

    public static void zk(string message)
    {
        Write(ch.Error, message);
    }

    public static void zi(string message)
    {
        Write(ch.Error, message);
    }

    private static void Write(ch wanted, string message)
    {
        if (alw(wanted))
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + wanted + " " + message);
        }
    }
}
