/// <summary>
/// What a NamedHandler's handler is called with.
/// </summary>
public class CallbackArguments
{
}
