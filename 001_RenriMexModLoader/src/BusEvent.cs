namespace RenriMex.ModLoader;

/// <summary>A named event with an optional data object.</summary>
public sealed class BusEvent
{
    public string Name { get; }
    public object? Data { get; }

    public BusEvent(string name, object? data)
    {
        Name = name;
        Data = data;
    }

    /// <summary>
    /// Returns null when Data is null or of another type; it never throws.
    /// </summary>
    public T? As<T>() where T : class => Data as T;
}
