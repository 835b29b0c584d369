using Amazon.S3;
using Amazon.S3.Model;
using Obsarix.Lib.IO.AmazonS3;

namespace RENNEDOR.Tests;

/// <summary>
/// Reading an S3 object through S3Stream, against moto_server on loopback (MOTO_URL).
/// </summary>
public class S3Tests
{
    [Fact]
    public async Task ReadsRangesAndKeepsTheChunks()
    {
        var url = Environment.GetEnvironmentVariable("MOTO_URL");
        Assert.False(string.IsNullOrEmpty(url), "MOTO_URL names no moto_server (see the README)");
        var dir = Directory.CreateTempSubdirectory("rennedor-s3-").FullName;
        try
        {
            var file = Path.Combine(dir, "photo.jpg");
            JpegTests.WriteJpeg(file, Pixels.Pattern(300, 200), false);
            var bytes = File.ReadAllBytes(file);
            var config = new AmazonS3Config { ServiceURL = url, ForcePathStyle = true, AuthenticationRegion = "us-east-1" };
            using var client = new AmazonS3Client("testing", "testing", config);
            var bucket = "slides-" + Guid.NewGuid().ToString("N");
            await client.PutBucketAsync(bucket);
            await client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "cases/photo.jpg", InputStream = new MemoryStream(bytes) });

            using var stream = new S3Stream("cases/photo.jpg", bytes.Length, bucket, "testing", "testing", config, 4096, Path.Combine(dir, "cache"), "s3-");
            byte[] Read(long position, int count)
            {
                var buffer = new byte[count];
                stream.Position = position;
                stream.ReadExactly(buffer, 0, count);
                return buffer;
            }
            foreach (var (position, count) in new[] { (0L, 1000), (bytes.Length / 2L, 700), (4000L, 300), (bytes.Length - 100L, 100) })
                Assert.Equal(bytes.Skip((int)position).Take(count), Read(position, count));

            // a second read of a range comes from the chunks kept: the object is gone from S3
            await client.DeleteObjectAsync(bucket, "cases/photo.jpg");
            Assert.Equal(bytes.Skip(4000).Take(300), Read(4000, 300));

            // an object shorter than its stated length is not cached short: the read fails
            await client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "cases/short.jpg", InputStream = new MemoryStream(bytes, 0, 100) });
            using var shorter = new S3Stream("cases/short.jpg", 200, bucket, "testing", "testing", config, 4096, Path.Combine(dir, "cache"), "s3-");
            Assert.ThrowsAny<IOException>(() => shorter.Read(new byte[200], 0, 200));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
