/*
 * Contract that produces a heartbeat for a consumption context and returns the
 * System.Threading.Timer driving it.
 */
using System.Threading;
using Peldera.Distributed.Redis.Consumer;

namespace Peldera.Distributed.Redis.ErrorHandling
{
    public interface IConsumerHeartbeatProvider
    {
        Timer ProduceHeartbeat(RedisConsumptionContext context);
    }
}
