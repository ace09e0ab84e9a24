/*
 * Shared contracts for distributed messaging. They cover publishers and consumers of typed
 * messages, settings records that choose and tune a stream, and exceptions that keep the stream
 * behind a failure. They also include a pluggable serializer with a System.Text.Json default, a
 * key-value cache with expiry, and common HTTP header names. The settings are records, so two
 * settings with equal values compare equal.
 */
using System;
using System.Threading.Tasks;
using Peldera.Distributed.Serialization;

namespace Peldera.Distributed.Queue
{
    public interface IDistributedPublisher
    {
        Task Publish<TMessage>(TMessage message, DistributedPublisherSettings settings = null);
    }

    public interface IDistributedConsumer<in TMessage>
    {
        DistributedConsumerSettings Settings { get; }

        Task Consume(TMessage message, IConsumptionContext context);
    }

    /// <summary>
    /// What a consumer is told about the message it consumes.
    /// </summary>
    public interface IConsumptionContext
    {
    }

    /// <summary>
    /// Outcomes of handling one message, where Duplication is a result of its own, apart from
    /// success and failure.
    /// </summary>
    public enum ConsumptionResult
    {
        Succeed,
        Failed,
        Duplication
    }

    /// <summary>
    /// A stream is named after the message type unless CustomName is set; a global stream is shared
    /// by all services.
    /// </summary>
    public record DistributedQueueSettings
    {
        public string? CustomName { get; init; }
        public bool IsGlobal { get; init; }
    }

    public record DistributedConsumerSettings : DistributedQueueSettings
    {
        /// <summary>
        /// These properties have set accessors, unlike the base record's init-only ones, so they
        /// can be changed after the record is created.
        /// </summary>
        public uint DegreeOfParallelism { get; set; }
        public int? MaxAttempts { get; set; }
        public IDistributedSerializer? Serializer { get; set; }
    }

    public record DistributedPublisherSettings : DistributedQueueSettings
    {
        public IDistributedSerializer? Serializer { get; set; }
        public int Priority { get; set; }
        public TimeSpan? Expiration { get; set; }
        public int MaxItems { get; set; }
    }

    public class DistributedConsumerException : Exception
    {
        /// <summary>
        /// Keeps the stream name and its global flag so a handler can tell which stream failed,
        /// while the underlying error stays as the inner exception.
        /// </summary>
        public DistributedConsumerException(string stream, bool isGlobal, string message, Exception inner) : base(message, inner)
        {
            Stream = stream;
            IsGlobal = isGlobal;
        }

        public string Stream { get; }
        public bool IsGlobal { get; }
    }

    public class DistributedPublisherException : Exception
    {
        /// <summary>
        /// Same as the consumer exception, with the publish priority added.
        /// </summary>
        public DistributedPublisherException(string stream, bool isGlobal, int priority, string message, Exception inner) : base(message, inner)
        {
            Stream = stream;
            IsGlobal = isGlobal;
            Priority = priority;
        }

        public string Stream { get; }
        public bool IsGlobal { get; }
        public int Priority { get; }
    }
}

namespace Peldera.Distributed.Serialization
{
    public interface IDistributedSerializer
    {
        string SerializeMessage<T>(T message);
        T DeserializeMessage<T>(string message);
    }

    /// <summary>
    /// JSON through System.Text.Json.
    /// </summary>
    public class DefaultSerializer : IDistributedSerializer
    {
        public string SerializeMessage<T>(T message) => System.Text.Json.JsonSerializer.Serialize(message);

        /// <summary>
        /// The ! only changes the nullability annotation: for the JSON text null, this still
        /// returns null for a reference type.
        /// </summary>
        public T DeserializeMessage<T>(string message) => System.Text.Json.JsonSerializer.Deserialize<T>(message)!;
    }
}

namespace Peldera.Distributed.Cache
{
    public interface IDistributedCacheProvider
    {
        Task<T?> GetValue<T>(string key, TimeSpan? keyExpirationTime = default);
        Task<bool> PutValue<T>(string key, T? value, TimeSpan keyExpirationTime);
        Task<bool> RemoveKey(string key);
    }
}

namespace Peldera.MicroserviceCommunication
{
    /// <summary>
    /// HTTP header names shared by the services.
    /// </summary>
    public static class MicroserviceCommunicationHeaders
    {
        /// <summary>
        /// HTTP matches header names case-insensitively, so the casing here is only the form that
        /// is sent.
        /// </summary>
        public const string RequestId = "X-Request-Id";
        public const string TenantId = "X-Tenant-Id";
    }
}
