/// <summary>
/// Carries flags and a label. Every constructor sets IsEnabled, IsVisible and Label, so their
/// initializers are always replaced, while IsLocked and IsArchived stay false unless the overload
/// takes them. A third bool before the label sets IsLocked, and a bool after the label sets
/// IsArchived, so (true, true, false, "x") sets IsLocked to true.
/// </summary>
public sealed class ViewOptions
{
    public bool IsEnabled = true;
    public bool IsLocked = false;
    public bool IsArchived = false;
    public bool IsVisible = true;
    public string Label = "-";

    public ViewOptions(bool enabled, bool visible, string label)
    {
        IsEnabled = enabled;
        IsVisible = visible;
        Label = label;
    }
    
    public ViewOptions(bool enabled, bool locked, bool visible, string label)
    {
        IsEnabled = enabled;
        IsLocked = locked;
        IsVisible = visible;
        Label = label;
    }

    public ViewOptions(bool enabled, bool visible, string label, bool archived)
    {
        IsEnabled = enabled;
        IsVisible = visible;
        Label = label;
        IsArchived = archived;
    }
    
    public ViewOptions(bool enabled, bool locked, bool visible, string label, bool archived)
    {
        IsEnabled = enabled;
        IsLocked = locked;
        IsVisible = visible;
        Label = label;
        IsArchived = archived;
    }
	
}
