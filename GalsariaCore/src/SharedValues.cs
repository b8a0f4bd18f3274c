namespace Galsaria.Core;

/// <summary>
/// Lists embedded in the assembly as JSON resources, read by their resource name.
/// </summary>
internal static class SharedValues
{
    /// <summary>
    /// The Strict preset makes JSON that does not fit `T`, such as unknown or duplicate properties,
    /// fail instead of being ignored. Camel case maps "name" to Name.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerOptions.Strict)
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// One embedded list, read as a `T`. A resource that is missing, or that holds nothing, is an
    /// error rather than an empty list.
    /// </summary>
    public static T Load<T>(string name)
    {
        using var stream = typeof(SharedValues).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(name + " is not embedded");
        // A resource holding the JSON literal null deserializes to null and lands here.
        return System.Text.Json.JsonSerializer.Deserialize<T>(stream, Options)
            ?? throw new System.IO.InvalidDataException(name + " holds nothing");
    }
}
