/*
 * Null-tolerant checks for strings and sequences, plus a conversion to stream. The sequence check
 * calls Any, so a lazy sequence starts enumerating. ToStream puts the UTF-8 bytes in a new stream
 * that the caller disposes.
 */
using System.Text;

namespace Peldera.Infra;

public static class Extensions
{
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    public static bool IsNullOrWhitespace(this string? value) => string.IsNullOrWhiteSpace(value);

    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? source) => source == null || !source.Any();

    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T>? source) => source ?? Enumerable.Empty<T>();

    public static Stream ToStream(this string value) => new MemoryStream(Encoding.UTF8.GetBytes(value));
}
