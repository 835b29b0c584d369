/*
 * Serves byte ranges of one S3 object to HttpStream by downloading each requested range into a
 * local cache file. The constructor stores the bucket, credentials and client configuration, then
 * builds one AmazonS3Client that every Cache call reuses until Dispose releases it. Cache requests
 * the range from the object named by Path and streams the body into a uniquely named temporary
 * file beside the target path. It moves that file onto the path only when it holds the full
 * expected byte count; otherwise it deletes the file and returns false.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Obsarix.Lib.IO.AmazonS3
{
    public class S3Stream : HttpStream
    {
        private AmazonS3Client s3Client;

        private string bucketName;
        private string accessKey;
        private string secretKey;
        private AmazonS3Config configuration;

        public S3Stream(string path, long streamLength, string bucket, string accessKey, string secretKey, AmazonS3Config configuration, int chunkSize, string cachePath, string keyPrefix) : base(path, streamLength, chunkSize, cachePath, keyPrefix) 
        { 
            this.BucketName = bucket;
            this.AccessKey = accessKey;
            this.SecretKey = secretKey;
            this.Configuration = configuration;

            this.Position = 0;

            // The client is built once here and the keys and configuration are not read again, so
            // changing them through the protected setters does not affect this client.
            this.s3Client = new AmazonS3Client(this.AccessKey, this.SecretKey, this.Configuration);
        }

        public string BucketName
        {
            get
            {
                return this.bucketName;
            }
            protected set
            {
                this.bucketName = value;
            }
        }

        public string AccessKey
        {
            get
            {
                return this.accessKey;
            }
            protected set
            {
                this.accessKey = value;
            }
        }

        public string SecretKey
        {
            get
            {
                return this.secretKey;
            }
            protected set
            {
                this.secretKey = value;
            }
        }

        public AmazonS3Config Configuration
        {
            get
            {
                return this.configuration;
            }
            protected set
            {
                this.configuration = value;
            }
        }

        internal async override Task<Boolean> Cache(string path, long position, long length, CancellationToken cancellationToken)
        {
            // Appending a fresh GUID to the target file name gives each call its own temporary
            // file in the same directory, so concurrent fetches of one range never write into the
            // same file.
            var tempCache = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path) + Guid.NewGuid().ToString());

            using (var fs = new FileStream(tempCache, FileMode.Create, FileAccess.ReadWrite))
            {
                using (var res = await this.s3Client.GetObjectAsync(new GetObjectRequest()
                {
                    BucketName = this.BucketName,
                    Key = this.Path,
                    // S3's byte range includes its end; length is where the chunk ends
                    ByteRange = new ByteRange(position, length - 1)
                }))
                {
                    byte[] read = new byte[10 * 1024];
                    int nRead = 0;
                    int readTotal = 0;
                    // Expected bytes stop at the object's end: for position 0, length 1048576 and
                    // a 500000-byte object, 500000 bytes are awaited. The span must fit in an int
                    // or Convert.ToInt32 throws.
                    int totalSize = (Convert.ToInt32(Math.Min(length, this.Length) - position));

                    while (readTotal < totalSize)
                    {
                        nRead = await res.ResponseStream.ReadAsync(read, 0, read.Length, cancellationToken);
                        await fs.WriteAsync(read, 0, nRead);

                        // A response that ends early stops the loop; the file is then not cached.
                        if (nRead == 0)
                        {
                            break;
                        }

                        readTotal += nRead;
                    }

                    read = null;

                }
            }

            // A short download is discarded and reported as false, so no incomplete range is ever
            // moved onto path.
            if (new FileInfo(tempCache).Length < Math.Min(length, this.Length) - position)
            {
                File.Delete(tempCache);
                return false;
            }

            // The range appears at path only once fully written, so readers never see a partial
            // cache file; a concurrent fetch of the same range may have put it there first.
            File.Move(tempCache, path, true);

            return true;
        }

        internal override string GetUrlForPath()
        {
            // Joins the bucket and the object path with the library's separator.
            return this.BucketName + Defaults.PathSeperator + base.Path;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // Clearing the field after disposal makes a second Dispose call skip the client.
                if (this.s3Client != null)
                {
                    this.s3Client.Dispose();
                    this.s3Client = null;
                }
            }
        }
    }
}
