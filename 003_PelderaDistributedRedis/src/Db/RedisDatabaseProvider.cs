/*
 * Builds one Redis connection from configuration and hands out database handles from it. The
 * constructor parses the address string and applies optional credentials, a reconnect policy and
 * SSL settings. It then connects through the multiplexer provider and attaches error and
 * connection-failure handlers that log the event and then throw. The connection is held in a
 * static field, so every instance reads the connection made by whichever instance was built most
 * recently.
 */
using System;
using System.Net;
using System.Net.Security;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db;

public class RedisDatabaseProvider : IRedisDatabaseProvider, IDisposable
{
    /// <summary>
    /// Static, so it is shared by all instances; each constructor call replaces it, and Dispose on
    /// any instance disposes the current connection.
    /// </summary>
    private static Lazy<IConnectionMultiplexer> _connectionMultiplexerHolder;
    private readonly IExtendedLogger _logger;

    private IConnectionMultiplexer ConnectionMultiplexer => _connectionMultiplexerHolder.Value;

    public RedisDatabaseProvider(IRedisConfiguration redisConfiguration, IConnectionMultiplexerProvider connectionMultiplexerProvider, IExtendedLogger logger)
    {
        _logger = logger;

        Ensure.NotNull(nameof(redisConfiguration), redisConfiguration);
        Ensure.NotNullOrWhitespace(nameof(redisConfiguration.RedisAddresses), redisConfiguration.RedisAddresses);
        Ensure.NotNull(nameof(connectionMultiplexerProvider), connectionMultiplexerProvider);

        // Parse takes the library's configuration-string format (endpoints and options), so
        // RedisAddresses can carry more than a single host.
        var settings = ConfigurationOptions.Parse(redisConfiguration.RedisAddresses);

        // User and password are only set when configured, so any credentials already present in
        // the parsed address string are kept otherwise.
        if (!redisConfiguration.RedisUser.IsNullOrEmpty())
        {
            settings.User = redisConfiguration.RedisUser;
        }

        if (!redisConfiguration.RedisPassword.IsNullOrEmpty())
        {
            settings.Password = redisConfiguration.RedisPassword;
        }

        // An unsupported policy name throws NotSupportedException from here, so construction fails
        // before any connection is attempted.
        if (!redisConfiguration.RedisConnectionRetryPolicyType.IsNullOrEmpty())
        {
            settings.ReconnectRetryPolicy = ResolveRetryPolicy(redisConfiguration);
        }

        // With AbortOnConnectFail off, the multiplexer keeps retrying in the background instead of
        // failing when Redis is unreachable at startup.
        settings.AbortOnConnectFail = false;
        settings.Ssl = redisConfiguration.RedisSslEnabled;
        // The server certificate is accepted only when validation reports no SSL policy errors at
        // all.
        settings.CertificateValidation += (_, _, _, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

        try
        {
            _connectionMultiplexerHolder = connectionMultiplexerProvider.Connect(settings);

            // Reading ConnectionMultiplexer forces the lazy value, so the connection is made here,
            // inside the try, and a RedisConnectionException is logged and rethrown.
            ConnectionMultiplexer.ConnectionFailed += ConnectionFailedHandle;
            ConnectionMultiplexer.ErrorMessage += ErrorMessagePrint;
        }
        catch (RedisConnectionException e)
        {
            _logger.Error($"Connection Exception Message : {e.Message};{e.FailureType}", e, new
            {
                e.Message,
                FailureType = e.FailureType
            });
            throw;
        }
    }

    /// <summary>
    /// With the default of -1, the library uses the default database from the parsed configuration.
    /// </summary>
    public IDatabase GetDatabase(int db = -1, object? asyncState = null)
    {
        return ConnectionMultiplexer.GetDatabase(db, asyncState);
    }

    #region Disposable

    public void Dispose()
    {
        ConnectionMultiplexer.Dispose();
    }

    #endregion
    
    #region private function

    private static IReconnectRetryPolicy ResolveRetryPolicy(IRedisConfiguration redisConfiguration)
    {
        // Names are matched case-insensitively ("Linear" and "LINEAR" both pick LinearRetry), and
        // both policies use the same configured retry time in milliseconds.
        IReconnectRetryPolicy reconnectRetryPolicy = redisConfiguration.RedisConnectionRetryPolicyType.ToLower() switch
        {
            "exponential" => new ExponentialRetry(redisConfiguration.RedisConnectionRetryTimeInMs),
            "linear" => new LinearRetry(redisConfiguration.RedisConnectionRetryTimeInMs),
            _ => throw new NotSupportedException($"{redisConfiguration.RedisConnectionRetryPolicyType} is not supported")
        };

        return reconnectRetryPolicy;
    }

    private void ErrorMessagePrint(object sender, RedisErrorEventArgs e)
    {
        var exception = new Exception($"{e.Message}; {e.EndPoint}");
        _logger.Error($"Error Exception Message : {e.Message}; {e.EndPoint}", exception);
        throw exception;
    }

    /// <summary>
    /// Logs the endpoint and failure type together with the failure's exception, then rethrows that
    /// exception from inside the event handler.
    /// </summary>
    private void ConnectionFailedHandle(object sender, ConnectionFailedEventArgs e)
    {
        var additionalData = new
        {
            EndPoint = e.EndPoint,
            FailureType = e.FailureType,
        };

        _logger.Error("Connection Exception Message : " + e.Exception.Message, e.Exception, additionalData);

        throw e.Exception;
    }
    
    #endregion
}
