/* Stand-in for Foundation's NSDate: a UTC instant convertible to and from DateTime. */
#nullable enable
using System;

namespace Foundation;

/// <summary>
/// A point in time, held in UTC.
/// </summary>
public class NSDate : NSObject
{
    private readonly DateTime utc;

    private NSDate(DateTime utc) => this.utc = utc;

    /// <summary>
    /// Returns the instant as a UTC DateTime.
    /// </summary>
    public static explicit operator DateTime(NSDate date) => date.utc;

    /// <summary>
    /// Creates a date; a local time is converted, others taken as UTC.
    /// </summary>
    public static explicit operator NSDate(DateTime date) =>
        new(date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc));
}
