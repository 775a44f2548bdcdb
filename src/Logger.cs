using System;

/// <summary>
/// Writes the service's log lines to the console, from the level set here up.
/// </summary>
public static class Logger
{
    /// <summary>
    /// Log levels, least severe first.
    /// </summary>
    public enum Level
    {
        Debug,
        Trace,
        Info,
        Warning,
        Error
    }

    private static readonly Level level = Level.Info;

    /// <summary>
    /// True if messages of the given level are written.
    /// </summary>
    public static bool IsEnabled(Level wanted)
    {
        return wanted >= level;
    }

    /// <summary>
    /// True if every message, debug ones included, is written.
    /// </summary>
    public static bool IsDebugEnabled()
    {
        return IsEnabled(Level.Debug);
    }

    /// <summary>
    /// The lowest level written.
    /// </summary>
    public static Level GetLevel()
    {
        return level;
    }

    public static void Debug(string message)
    {
        Write(Level.Debug, message);
    }

    public static void Trace(string message)
    {
        Write(Level.Trace, message);
    }

    public static void Info(string message)
    {
        Write(Level.Info, message);
    }

    public static void Warning(string message)
    {
        Write(Level.Warning, message);
    }

    public static void Error(string message)
    {
        Write(Level.Error, message);
    }

    private static void Write(Level wanted, string message)
    {
        if (IsEnabled(wanted))
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + wanted + " " + message);
        }
    }
}
