/*
 * Pairs a name with a callback delegate that receives CallbackArguments; both are public, writable
 * fields.
 */
using System.ServiceProcess;
using System.Resources;

public sealed class NamedHandler
{
    public delegate void ActionHandler(CallbackArguments args);
    public NamedHandler(string name, ActionHandler handler) { this.Name = name; this.Handler = handler; }
    public string Name;
    public ActionHandler Handler;
}
