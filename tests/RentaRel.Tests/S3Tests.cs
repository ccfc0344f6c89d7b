/*
 * Checks the S3 upload action against a local S3-compatible endpoint. Each test instance creates
 * its own bucket, builds a one-action project from a full property set, and runs it through
 * ProjectRunner. It then reads the bucket back with its own client to confirm the object bytes,
 * the object's ACL, or that an aborted upload left nothing behind. The static client and the
 * action use the same endpoint and credentials, so the client reads exactly what the action wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Xunit;

namespace RentaRel.Tests
{
    /// <summary>
    /// The S3 upload action against moto (scripts/servers.sh), each test in a bucket of its own.
    /// </summary>
    public class S3Tests
    {
        private const string ServiceUrl = "http://127.0.0.1:4566";
        /// <summary>
        /// Setting ServiceURL sends every SDK call to the local endpoint. One static client serves
        /// all tests.
        /// </summary>
        private static readonly AmazonS3Client Client = new AmazonS3Client(new BasicAWSCredentials("test", "test"), new AmazonS3Config { ServiceURL = ServiceUrl });
        /// <summary>
        /// The "N" format gives 32 lowercase hex digits, and 16 of them keep bucket names short,
        /// lowercase and distinct. xUnit builds a new instance for each test, so each test gets its
        /// own bucket.
        /// </summary>
        private readonly string _bucket = "test-" + Guid.NewGuid().ToString("N").Substring(0, 16);

        public S3Tests()
        {
            // The constructor blocks until the bucket exists, because the test body uploads into
            // it immediately.
            Client.PutBucketAsync(_bucket).Wait();
        }

        private Dictionary<string, object> Properties(string file)
        {
            // The defaults upload file to the key up/file.bin with the public-read ACL. Each test
            // changes only the entries it needs.
            return new Dictionary<string, object>
            {
                ["ServiceUrl"] = ServiceUrl, ["AccessKey"] = "test", ["SecretKeyToken"] = "test", ["DisablePayloadSigning"] = false,
                ["RegionEndPoint"] = "", ["BucketName"] = _bucket, ["FilePath"] = file, ["S3Key"] = "up/file.bin",
                ["TimeoutMilliseconds"] = 0, ["CannedACL"] = "public-read", ["StorageClass"] = "STANDARD",
            };
        }

        private static object Project(Dictionary<string, object> properties)
        {
            return new { actions = new[] { new { action = "RentaRel.S3.Actions.S3BucketUploadFile", properties } } };
        }

        private static string TempFile(int size)
        {
            string file = Path.GetTempFileName();
            byte[] bytes = new byte[size];
            // The generator is seeded with size, so a file of a given size always holds the same
            // bytes.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        [Fact]
        public async Task UploadsTheFileWithItsAcl()
        {
            string file = TempFile(3000);

            ProjectRunner run = ProjectRunner.Run(Project(Properties(file)));

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("[Success] Upload of [" + file + "] to bucket [" + _bucket + "] as [up/file.bin]", run.Log);
            await AssertUploaded(file);
            GetACLResponse acl = await Client.GetACLAsync(new GetACLRequest { BucketName = _bucket, Key = "up/file.bin" });
            // public-read must grant READ to the all-users group, which the grantee URI
            // identifies.
            Assert.Contains(acl.AccessControlList.Grants, g => g.Grantee.URI == "http://acs.amazonaws.com/groups/global/AllUsers" && g.Permission == S3Permission.READ);
        }

        private async Task AssertUploaded(string file)
        {
            // The object is read back in full and compared byte for byte with the local file.
            using (GetObjectResponse uploaded = await Client.GetObjectAsync(_bucket, "up/file.bin"))
            using (MemoryStream bytes = new MemoryStream())
            {
                await uploaded.ResponseStream.CopyToAsync(bytes);
                Assert.Equal(File.ReadAllBytes(file), bytes.ToArray());
            }
        }

        [Fact]
        public async Task NoAclUploadsWithoutACannedAcl()
        {
            // moto refuses an x-amz-acl header it doesn't know, so "NoACL" must leave the header out.
            Dictionary<string, object> properties = Properties(TempFile(3000));
            properties["CannedACL"] = "NoACL";

            ProjectRunner run = ProjectRunner.Run(Project(properties));

            Assert.Equal(0, run.ExitCode);
            await AssertUploaded((string)properties["FilePath"]);
        }

        [Fact]
        public void ValidationNamesEachMissingSetting()
        {
            // Properties("") leaves FilePath blank, and the blank BucketName, ServiceUrl and
            // RegionEndPoint add to it. That gives three validation errors, each naming its own
            // setting.
            Dictionary<string, object> properties = Properties("");
            properties["BucketName"] = "";
            properties["ServiceUrl"] = "";

            ProjectRunner run = ProjectRunner.Run(Project(properties));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Validation error] [Bucket name] You must specify a bucket name.", run.Log);
            Assert.Contains("[Validation error] [File path] You must specify a file to upload.", run.Log);
            Assert.Contains("[Validation error] [Region end point] You must specify a S3 end point or ServiceUrl to connect to.", run.Log);
        }

        [Fact]
        public void RegionThatCannotBeReadFailsTheUpload()
        {
            Dictionary<string, object> properties = Properties(TempFile(10));
            // With ServiceUrl cleared, the region must be read from RegionEndPoint. "%Region%"
            // names a variable that is not defined, so its expansion fails the upload.
            properties["ServiceUrl"] = "";
            properties["RegionEndPoint"] = "%Region%";

            ProjectRunner run = ProjectRunner.Run(Project(properties));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Error] Retrieving region end point failed with [Failed to expand RegionEndPoint : Invalid Expression : Unknown variable Region].", run.Log);
        }

        [Fact]
        public async Task TerminateStopsAMultipartUploadAndLeavesNoneUnfinished()
        {
            ProjectRunner run = new ProjectRunner();
            // A 64 MiB file is large enough that the upload runs in parts and reports progress
            // before it finishes.
            Task done = run.Start(Project(Properties(TempFile(64 * 1024 * 1024))));
            run.WaitForLog("[Progress ");
            run.Host.Stop();
            await done.WaitAsync(TimeSpan.FromSeconds(60));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Aborting upload...", run.Log);
            ListMultipartUploadsResponse uploads = await Client.ListMultipartUploadsAsync(_bucket);
            // "??" turns a null collection into an empty list, so Assert.Empty checks that no
            // unfinished multipart upload remains.
            Assert.Empty(uploads.MultipartUploads ?? new List<MultipartUpload>());
            ListObjectsV2Response objects = await Client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = _bucket });
            Assert.Empty(objects.S3Objects ?? new List<S3Object>());
        }
    }
}
