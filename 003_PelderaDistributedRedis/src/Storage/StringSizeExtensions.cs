/*
 * Estimates a string's size as two bytes per UTF-16 character, so "abc" gives 6.
 */
namespace Peldera.Distributed.Redis.Storage
{
    public static class StringSizeExtensions
    {
        public static long SizeInBytes(this string payload)
        {
            return payload.Length * sizeof(char);
        }
    }
}
