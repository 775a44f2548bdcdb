/// <summary>
/// Keeps the argument set shared by the application.
/// </summary>
public static class ConfigHolder
{
    /// <summary>
    /// Command Line Arguments.
    /// </summary>
    public static ArgumentSet Current;

    /// <summary>
    /// Sets the shared argument set.
    /// </summary>
    public static void SetCurrent(ArgumentSet cla)
    {
        // This replaces the shared reference outright. Code holding the former set keeps using it.
        Current = cla;
    }
}
