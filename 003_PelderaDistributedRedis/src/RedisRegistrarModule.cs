using Autofac;
using Peldera.AwsInfra;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.Storage;
using Peldera.Infra;

namespace Peldera.Distributed.Redis;

/// <summary>
/// Registers the library; the caller registers its IExtendedLogger and, with
/// RegisterDistributedConsumer, its consumers.
/// </summary>
public sealed class RedisRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Every type in the assembly, internal ones too, against all its interfaces, with a new
        // instance per resolution.
        builder.RegisterAssemblyTypes(typeof(RedisRegistrarModule).Assembly).AsImplementedInterfaces().InstancePerDependency();
        builder.RegisterGeneric(typeof(ConsumerWorker<,>)).As(typeof(IConsumerWorker<,>));
        builder.RegisterGeneric(typeof(NextMessageConsumer<,>)).As(typeof(INextMessageConsumer<,>));
        builder.RegisterGeneric(typeof(ConsumerMessageProcessor<,>)).As(typeof(IConsumerMessageProcessor<,>));
        builder.RegisterGeneric(typeof(ConsumerSettingsProvider<,>)).As(typeof(IConsumerSettingsProvider<,>));

        // One connection and one S3 client for the container, disposed with it.
        builder.RegisterType<RedisDatabaseProvider>().As<IRedisDatabaseProvider>().SingleInstance();
        builder.RegisterType<DistributedS3Client>().As<IDistributedStorageServiceClient>().SingleInstance();

        builder.Register(_ => ConfigurationFactory.Create<IRedisConfiguration>()).SingleInstance();
        builder.Register(_ => ConfigurationFactory.Create<IRedisCacheConfiguration>()).SingleInstance();
        builder.Register(_ => ConfigurationFactory.Create<IRedisStorageConfiguration>()).SingleInstance();
        builder.Register(_ => ConfigurationFactory.Create<IRedisStreamsConfiguration>()).SingleInstance();
        builder.Register(_ => ConfigurationFactory.Create<IS3DistributedConfigProxy>()).SingleInstance();
    }
}

public static class RedisRegistrationExtensions
{
    /// <summary>
    /// Registers the consumer and its worker, which starts when the container is built and stops
    /// when it is disposed with DisposeAsync.
    /// </summary>
    public static void RegisterDistributedConsumer<TConsumer, TMessage>(this ContainerBuilder builder)
        where TConsumer : class, IDistributedConsumer<TMessage>
    {
        builder.RegisterType<TConsumer>().AsSelf();
        builder.RegisterType<ConsumerWorker<TConsumer, TMessage>>().As<IConsumerWorker<TConsumer, TMessage>>()
            .SingleInstance().AutoActivate().OnActivated(e => e.Instance.Start());
    }
}
