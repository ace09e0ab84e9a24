# Settings of the local hosts and of the libraries that use them; `source scripts/env.sh`.
export REDIS_PORT=${REDIS_PORT:-6390} S3_PORT=${S3_PORT:-4569} S3_BUCKET=${S3_BUCKET:-backend-test} REGISTRY_PORT=${REGISTRY_PORT:-5055}
export RedisAddresses=${RedisAddresses:-127.0.0.1:$REDIS_PORT}
export S3BucketName=$S3_BUCKET S3ServiceUrl=http://127.0.0.1:$S3_PORT S3AccessKey=S3RVER S3SecretKey=S3RVER
export TEST_REGISTRY=127.0.0.1:$REGISTRY_PORT
export PATH="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)/stubs:$PATH"
