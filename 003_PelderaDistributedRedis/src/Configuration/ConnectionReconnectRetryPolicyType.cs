/*
 * Ways the delay between reconnection attempts can grow: exponential or linear.
 */
namespace Peldera.Distributed.Redis.Configuration
{
    public enum ConnectionReconnectRetryPolicyType
    {
        Exponential,
        Linear
    }
}
