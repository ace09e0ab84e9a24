/*
 * Reads and writes files in one S3 bucket through the AWS SDK. The constructor turns the config
 * proxy into a client. Without a service URL it uses the named AWS region, and with one it targets
 * that endpoint using path-style addresses. Explicit keys are used only when an access key is set.
 * Every request uses the bucket name and the cancellation token captured at construction.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Peldera.Infra;

namespace Peldera.AwsInfra
{
    public interface IDistributedStorageServiceClient
    {
        Task UploadFileAsync(Stream stream, string path, int expiryDays, bool autoCloseStream);

        Task<StorageFileResult> GetFileAsync(string path);
    }

    /// <summary>
    /// Wraps the downloaded file, whose stream is the open S3 response body.
    /// </summary>
    public sealed record StorageFileResult(StorageFile Value);

    public sealed record StorageFile(Stream Stream);

    /// <summary>
    /// Settings of the S3 bucket; ServiceUrl points the client at an S3-compatible endpoint.
    /// </summary>
    public interface IS3DistributedConfigProxy
    {
        [ConfigurationOptions]
        string S3BucketName { get; }

        [ConfigurationOptions(DefaultValue = "us-east-1")]
        string S3Region { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string? S3ServiceUrl { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string? S3AccessKey { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string? S3SecretKey { get; }
    }

    /// <summary>
    /// Files in one bucket. An upload sets the object's Expires date expiryDays ahead (none for 0)
    /// and closes the given stream when autoCloseStream is set.
    /// </summary>
    public class S3Client
    {
        private readonly IAmazonS3 _client;
        private readonly string _bucketName;
        private readonly CancellationToken _cancellationToken;

        public S3Client(IS3DistributedConfigProxy config, CancellationToken cancellationToken = default)
        {
            // Checksums are calculated and validated only when an operation requires them, not on
            // every request.
            var s3Config = new AmazonS3Config
            {
                RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
                ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED
            };
            if (config.S3ServiceUrl.IsNullOrEmpty())
            {
                s3Config.RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(config.S3Region);
            }
            else
            {
                s3Config.ServiceURL = config.S3ServiceUrl;
                // With a custom endpoint, the region is still used to sign requests.
                s3Config.AuthenticationRegion = config.S3Region;
                // Path-style addressing puts the bucket in the URL path rather than in the host
                // name.
                s3Config.ForcePathStyle = true;
            }

            // Without an access key, the SDK looks up credentials through its default chain.
            _client = config.S3AccessKey.IsNullOrEmpty()
                ? new AmazonS3Client(s3Config)
                : new AmazonS3Client(new BasicAWSCredentials(config.S3AccessKey, config.S3SecretKey), s3Config);
            _bucketName = config.S3BucketName;
            _cancellationToken = cancellationToken;
        }

        public async Task UploadFileAsync(Stream stream, string path, int expiryDays, bool autoCloseStream)
        {
            var request = new PutObjectRequest
            {
                BucketName = _bucketName,
                Key = path,
                InputStream = stream,
                AutoCloseStream = autoCloseStream,
                UseChunkEncoding = false
            };
            // For example, expiryDays 7 sets Expires to the UTC time seven days from now, and 0 or
            // a negative value leaves the header unset. This only sets the HTTP Expires header.
            if (expiryDays > 0)
            {
                request.Headers.Expires = DateTime.UtcNow.AddDays(expiryDays);
            }

            await _client.PutObjectAsync(request, _cancellationToken);
        }

        public async Task<StorageFileResult> GetFileAsync(string path)
        {
            // The response stream is returned without being disposed, so the caller reads it and
            // disposes it.
            var response = await _client.GetObjectAsync(_bucketName, path, _cancellationToken);
            return new StorageFileResult(new StorageFile(response.ResponseStream));
        }
    }
}
