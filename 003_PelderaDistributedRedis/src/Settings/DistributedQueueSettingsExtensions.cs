/*
 * Derives a Redis stream name from queue settings, the message type and the service name.
 */
using System;
using Peldera.Distributed.Queue;
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Settings
{
    public static class DistributedQueueSettingsExtensions
    {
        public static string FormatStreamName<TMessage>(this DistributedQueueSettings settings, string serviceName)
        {
            return FormatStreamName(settings, typeof(TMessage), serviceName);
        }

        public static string FormatStreamName(this DistributedQueueSettings settings, Type messageType,
            string serviceName)
        {
            // A blank service name throws even for global streams, which do not use it.
            Ensure.NotNullOrWhitespace(nameof(serviceName), serviceName);

            // A custom name wins. Otherwise the type name loses a trailing "Message":
            // OrderCreatedMessage in service billing gives "billing:OrderCreated", or
            // "_Global:OrderCreated" when the settings are global.
            var streamName = settings.CustomName;

            if (streamName.IsNullOrWhitespace())
            {
                streamName = messageType.Name;
                streamName = streamName.EndsWith("Message") ? streamName[..^"Message".Length] : streamName;
            }

            if (settings.IsGlobal)
            {
                return $"_Global:{streamName}";
            }

            return $"{serviceName}:{streamName}";
        }
    }
}
