/*
 * Makes the shared S3 client usable as the distributed storage client by passing its configuration
 * and cancellation token to the base class and adding nothing else.
 */
using System.Threading;
using Peldera.AwsInfra;
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Storage
{
    public sealed class DistributedS3Client : S3Client, IDistributedStorageServiceClient
    {
        public DistributedS3Client(IS3DistributedConfigProxy remoteStorageServiceClientConfiguration,
            CancellationToken cancellationToken = default) : base(remoteStorageServiceClientConfiguration,
            cancellationToken: cancellationToken)
        {
        }
    }
}
