/*
 * Works out the settings a consumer runs with by filling any gaps in its own settings from the
 * service-wide Redis streams configuration.
 */
using System.Text.Json;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Serialization;

namespace Peldera.Distributed.Redis.Consumer;

internal class ConsumerSettingsProvider<TConsumer, TMessage> : IConsumerSettingsProvider<TConsumer, TMessage>
    where TConsumer : IDistributedConsumer<TMessage>
{
    private readonly IRedisStreamsConfiguration _configuration;
    private readonly TConsumer _consumer;

    public ConsumerSettingsProvider(TConsumer consumer, IRedisStreamsConfiguration configuration)
    {
        _consumer = consumer;
        _configuration = configuration;
    }

    /// <summary>
    /// Returns a settings object where parallelism, max attempts and serializer are always set.
    /// With no consumer settings at all, everything comes from configuration. Otherwise a copy is
    /// filled in. For example, {DegreeOfParallelism = 0, MaxAttempts = 3} with a configured default
    /// parallelism of 8 becomes {8, 3, DefaultSerializer}.
    /// </summary>
    public DistributedConsumerSettings GetSettings()
    {
        if (_consumer.Settings == null)
        {
            var customSettings = new DistributedConsumerSettings
            {
                DegreeOfParallelism = _configuration.DefaultDegreeOfParallelism,
                MaxAttempts = _configuration.DefaultMaxAttempts,
                Serializer = new DefaultSerializer()
            };

            return customSettings;
        }

        // The empty `with` expression makes a shallow copy, so filling in defaults never changes
        // the consumer's own Settings instance.
        var settings = (DistributedConsumerSettings) (_consumer.Settings with { });
        settings.DegreeOfParallelism = settings.DegreeOfParallelism == 0 ? _configuration.DefaultDegreeOfParallelism : settings.DegreeOfParallelism;
        settings.Serializer = settings.Serializer ?? new DefaultSerializer();

        // ConsumerWorker reads MaxAttempts with a non-null assertion, so it depends on this
        // guarantee.
        if (settings.MaxAttempts == null)
        {
            settings.MaxAttempts = _configuration.DefaultMaxAttempts;
        }

        return settings;
    }
}
