namespace Peldera.Infra;

/// <summary>
/// Guard clauses: each throws when its condition does not hold.
/// </summary>
public static class Ensure
{
    public static void That(string message, bool conditionResult)
    {
        if (!conditionResult) throw new InvalidOperationException(message);
    }

    public static void NotNull(string name, object? value)
    {
        if (value == null) throw new ArgumentNullException(name);
    }

    public static void NotNullOrWhitespace(string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"{name} must not be null or whitespace", name);
    }
}
