// Stand-in for AWS S3 (the npm s3rver cannot read the aws-chunked bodies that AWSSDK.S3 sends): path-style
// ListObjectsV2 (in pages of 1000 keys, as S3 lists them), GetObject, PutObject and DeleteObject on the files under
// a data folder, one folder a bucket.
// It never serves the licence file, so the plugin's licence always refuses here.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;

namespace Servers
{
    public sealed class S3Server : StubServer
    {
        private const string LicenseFileKey = "license.json";
        private const int MaxKeys = 1000;

        private readonly string _dataFolder;

        public S3Server(int port, string dataFolder)
            : base(port)
        {
            _dataFolder = Path.GetFullPath(dataFolder);
        }

        /// <summary>
        /// Unlike S3, this stub checks no request signature, so any access key and secret are
        /// accepted.
        /// </summary>
        protected override void Handle(HttpListenerContext context)
        {
            var path = context.Request.RawUrl.Split('?')[0].TrimStart('/');
            var bucket = Uri.UnescapeDataString(path.Split('/')[0]);
            var key = path.Contains("/") ? Uri.UnescapeDataString(path.Substring(path.IndexOf('/') + 1)) : string.Empty;
            var bucketFolder = Path.Combine(_dataFolder, bucket);
            var file = Path.Combine(bucketFolder, key.Replace('/', Path.DirectorySeparatorChar));

            switch (context.Request.HttpMethod)
            {
                case "GET" when key.Length == 0:
                    // Unlike S3's ListObjectsV2, the prefix, delimiter, start-after and max-keys
                    // parameters are ignored and the whole bucket is listed. A missing bucket also
                    // gives an empty list here, where S3 answers NoSuchBucket.
                    var continuationToken = context.Request.QueryString["continuation-token"] ?? string.Empty;
                    var keys = Directory.Exists(bucketFolder)
                        ? Directory.GetFiles(bucketFolder, "*", SearchOption.AllDirectories)
                            .Select(item => item.Substring(bucketFolder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))
                            .Where(item => item != LicenseFileKey)
                            .OrderBy(item => item, StringComparer.Ordinal)
                            .Where(item => string.CompareOrdinal(item, continuationToken) > 0)
                            .ToArray()
                        : new string[0];
                    var isTruncated = keys.Length > MaxKeys;
                    keys = keys.Take(MaxKeys).ToArray();
                    var nextToken = isTruncated ? $"<NextContinuationToken>{SecurityElement.Escape(keys.Last())}</NextContinuationToken>" : string.Empty;
                    var contents = string.Concat(keys.Select(item =>
                        $"<Contents><Key>{SecurityElement.Escape(item)}</Key><Size>{new FileInfo(Path.Combine(bucketFolder, item)).Length}</Size><StorageClass>STANDARD</StorageClass></Contents>"));
                    Answer(context, 200,
                        $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><ListBucketResult xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><Name>{SecurityElement.Escape(bucket)}</Name><Prefix></Prefix><KeyCount>{keys.Length}</KeyCount><MaxKeys>{MaxKeys}</MaxKeys><IsTruncated>{isTruncated.ToString().ToLowerInvariant()}</IsTruncated>{nextToken}{contents}</ListBucketResult>",
                        "application/xml");
                    break;
                case "GET":
                    if (key == LicenseFileKey || !File.Exists(file))
                    {
                        Answer(context, 404,
                            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>NoSuchKey</Code><Message>The specified key does not exist.</Message><Key>{SecurityElement.Escape(key)}</Key></Error>",
                            "application/xml");
                        break;
                    }

                    // Range headers are ignored and the whole object is sent, whereas S3 answers a
                    // range request with 206 and only the requested bytes.
                    var data = File.ReadAllBytes(file);
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    break;
                case "PUT":
                    var body = ReadBody(context.Request);
                    if ((context.Request.Headers["Content-Encoding"] ?? string.Empty).Contains("aws-chunked")
                        || (context.Request.Headers["x-amz-content-sha256"] ?? string.Empty).StartsWith("STREAMING-"))
                    {
                        body = DecodeChunked(body);
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, body);
                    // S3 gives a single-part upload an ETag that is the MD5 of the body; this stub
                    // uses the body length in hex instead.
                    context.Response.AddHeader("ETag", "\"" + body.Length.ToString("x8") + "\"");
                    Answer(context, 200, string.Empty, "application/xml");
                    break;
                case "DELETE":
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }

                    Answer(context, 204, string.Empty, "application/xml");
                    break;
                // HEAD and other methods get 405 here, whereas S3 answers HEAD on objects and
                // buckets.
                default:
                    Answer(context, 405, string.Empty, "application/xml");
                    break;
            }
        }

        /// <summary>
        /// aws-chunked: "hex-size[;chunk-signature=...]\r\n" data "\r\n" ... up to a chunk of size 0, then the trailers.
        /// </summary>
        private static byte[] DecodeChunked(byte[] body)
        {
            using (var result = new MemoryStream())
            {
                var position = 0;
                while (position < body.Length)
                {
                    var lineEnd = IndexOfLineEnd(body, position);
                    var header = Encoding.ASCII.GetString(body, position, lineEnd - position);
                    var size = Convert.ToInt32(header.Split(';')[0].Trim(), 16);
                    if (size == 0)
                    {
                        break;
                    }

                    result.Write(body, lineEnd + 2, size);
                    position = lineEnd + 2 + size + 2;
                }

                return result.ToArray();
            }
        }

        private static int IndexOfLineEnd(byte[] body, int start)
        {
            for (var i = start; i < body.Length - 1; i++)
            {
                if (body[i] == '\r' && body[i + 1] == '\n')
                {
                    return i;
                }
            }

            return body.Length;
        }
    }
}
