using System;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.MicroserviceCommunication;
using Microsoft.AspNetCore.Http;

namespace Peldera.Distributed.Redis.Common.Request
{
    /// <summary>
    /// Builds the current request context from HTTP headers, falling back to the context stored for
    /// the async flow.
    /// </summary>
    internal class RedisRequestProvider : IRedisRequestProvider
    {
        private readonly IRedisRequestContextAccessor _redisRequestContextAccessor;
        private readonly IHttpContextAccessor? _httpContextAccessor;
        private readonly IExtendedLogger _logger;

        /// <summary>
        /// The HTTP context accessor is optional so the provider also works outside ASP.NET Core,
        /// where headers are never read.
        /// </summary>
        public RedisRequestProvider(
            IRedisRequestContextAccessor redisRequestContextAccessor, 
            IExtendedLogger logger,
            IHttpContextAccessor? httpContextAccessor = null)
        {
            _redisRequestContextAccessor = redisRequestContextAccessor;
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Provides a <see cref="RedisRequestContext"/> object based on the existing http context and the http request values
        /// </summary>
        public RedisRequestContext GetCurrentRedisRequestContext()
        {
            return MapFromHttpHeaders(_redisRequestContextAccessor?.RedisRequestContext);
        }

        /// <summary>
        /// An existing context is kept as is when either header is missing; a new one is built when
        /// there is no context or both headers are present.
        /// </summary>
        private RedisRequestContext MapFromHttpHeaders(RedisRequestContext? context)
        {
            // in case there is an existing context, we try to extract the the new values and set the properties depending on available data
            string? requestId = GetValueFromHttpHeader(MicroserviceCommunicationHeaders.RequestId);
            string? tenantId = GetValueFromHttpHeader(MicroserviceCommunicationHeaders.TenantId);

            // in case there is no context or we have all values, we will update the returned context
            if (context == null || !new[] {requestId, tenantId}.Any(string.IsNullOrEmpty))
            {
                // Header values win over the old context, and the trace data is taken from the
                // logger only when the old context has none.
                context = new RedisRequestContext
                {
                    RequestId = requestId ?? context?.RequestId ?? Guid.NewGuid().ToString(),
                    TenantId = tenantId ?? context?.TenantId ?? "Unknown",
                    ApmTraceContext = context?.ApmTraceContext ?? _logger.GetTracingData()
                };
            }

            // Stores the result for the async flow, so later calls in this flow without headers
            // reuse it.
            _redisRequestContextAccessor.RedisRequestContext = context;
            
            return context;
        }

        /// <summary>
        /// Returns null when there is no HTTP context or the header is absent or empty.
        /// </summary>
        private string GetValueFromHttpHeader(string key)
        {
            if (_httpContextAccessor?.HttpContext?.Request.Headers.FirstOrDefault(pair => string.Equals(key, pair.Key, StringComparison.OrdinalIgnoreCase) && 
                    !string.IsNullOrEmpty(pair.Value))
                is {} keyValuePair)
            {
                if (!string.IsNullOrEmpty(keyValuePair.Value.ToString()))
                {
                    return keyValuePair.Value.ToString();
                }
            }
            return default;
        }
    }
}
