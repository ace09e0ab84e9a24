using System;
using System.Collections.Generic;
using System.Text.Json;
using Peldera.Logging.Apm;

namespace Peldera.Distributed.Redis.Common.Request
{
    /// <summary>
    /// Request and tenant identity plus trace data carried with Redis messages.
    /// </summary>
    public class RedisRequestContext
    {
        /// <summary>
        /// The Api RequestId
        /// </summary>
        public string RequestId { get; set; }

        public string TenantId { get; set; }

        /// The Apm TraceContext instance
        public TraceContext ApmTraceContext { get; set; }

        /// <summary>
        /// Every context starts with a fresh RequestId so none is ever empty.
        /// </summary>
        public RedisRequestContext()
        {
            RequestId = Guid.NewGuid().ToString();
            TenantId = "Unknown";
        }
        
        /// <summary>
        /// Constructor that builds the object from a json serialized string
        /// </summary>
        /// <param name="jsonStringBody"></param>
        public RedisRequestContext(string? jsonStringBody)
        {
            // Null, empty or malformed JSON leaves this dictionary empty and all fields fall back
            // to defaults.
            var metadataDictionary = new Dictionary<string, object>();

            try
            {
                // Deserialize returns null for the literal "null", which also leaves the dictionary
                // empty.
                metadataDictionary = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonStringBody) ?? metadataDictionary;
            }
            catch (Exception)
            {
                // ignored
            }

            metadataDictionary.TryGetValue(nameof(RequestId), out var requestIdObject);
            RequestId = requestIdObject?.ToString() ?? Guid.NewGuid().ToString();

            metadataDictionary.TryGetValue(nameof(TenantId), out var tenantIdObject);
            TenantId = tenantIdObject?.ToString() ?? "Unknown";

            //retrieve Trace context
            metadataDictionary.TryGetValue("ApmTraceData", out var apmTraceDataObject);
            // The trace data is read under the key "ApmTraceData", the name ToJsonString writes.
            ApmTraceContext = new TraceContext(apmTraceDataObject?.ToString());
        }

        /// <summary>
        /// Set the APM info
        /// </summary>
        /// <param name="traceContext"></param>
        public void SetApmContext(TraceContext traceContext)
        {
            ApmTraceContext = traceContext;
        }

        /// <summary>
        /// Serialize the object to a json string based on the properties
        /// </summary>
        /// <returns></returns>
        public string ToJsonString()
        {
            // Null values are omitted, so a context without trace data serializes only its ids.
            return JsonSerializer.Serialize(new
            {
                RequestId,
                TenantId,
                ApmTraceData = ApmTraceContext?.TraceData,
            }, new JsonSerializerOptions()
            {
                IgnoreNullValues = true
            });
        }
    }
}
