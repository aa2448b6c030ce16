/* Stand-in for Foundation's NSError: an error described by a message. */
#nullable enable

namespace Foundation;

/// <summary>
/// An error carrying a description.
/// </summary>
public class NSError : NSObject
{
    private readonly string description;

    /// <summary>
    /// Creates an error with the given description.
    /// </summary>
    public NSError(string description) => this.description = description;

    /// <summary>
    /// Returns the description.
    /// </summary>
    public override string ToString() => description;
}
