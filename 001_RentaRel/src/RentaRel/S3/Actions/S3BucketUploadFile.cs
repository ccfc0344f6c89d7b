/*
 * Uploads one local file to an S3 bucket: OnExecute builds credentials from the access key or the
 * SDK fallback chain, picks a ServiceUrl or a named region, then runs a TransferUtility upload
 * synchronously through AsyncHelper. A terminate event cancels the shared token source, which
 * exists only while the transfer runs. After a cancelled transfer, the finally block finds the
 * matching multipart upload and aborts it. Progress goes to the context as a percentage, and
 * OnValidate checks the required properties.
 */
using System;
using System.Linq;
using System.Threading;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using Amazon.Runtime;
using Amazon;
using S3;

namespace RentaRel.S3.Actions
{
	public class S3BucketUploadFile : S3BaseAction
	{
		private const string PropertyRegionEndPoint = "RegionEndPoint";
		private const string PropertyBucketName = "BucketName";
		private const string PropertyFilePath = "FilePath";
		private const string PropertyS3Key = "S3Key";
		private const string PropertyTimeout = "TimeoutMilliseconds";
		private const string PropertyCannedAcl = "CannedACL";
		private const string PropertyStorageClass = "StorageClass";

		/// <summary>
		/// Set only during the transfer in OnExecute and read by the terminate handler, so null
		/// means there is no running upload to cancel.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource = null;

		public S3BucketUploadFile()
		{
			// Hooking terminate here lets a stop request reach a running upload through the token
			// source.
			OnTerminate += S3BucketDownloadDirectory_OnTerminate;
		}

		private void S3BucketDownloadDirectory_OnTerminate(object sender, EventArgs e)
		{
			// The null-conditional call makes a terminate before or after the transfer a no-op.
			_cancellationTokenSource?.Cancel();
		}

		#region Action properties

		public string RegionEndPoint { get { return ExpandProperty(PropertyRegionEndPoint); } }
		public string BucketName { get { return ExpandProperty(PropertyBucketName); } }
		public string FilePath { get { return ExpandProperty(PropertyFilePath); } }
		public string S3Key { get { return ExpandProperty(PropertyS3Key); } }
		/// <summary>
		/// Read as an integer without expansion; zero or less leaves the SDK's default timeout in
		/// place.
		/// </summary>
		public int TimeoutMilliseconds { get { return Context.Properties.get_PropertyAsInteger(PropertyTimeout); } }
		public string CannedAcl { get { return ExpandProperty(PropertyCannedAcl); } }
		public string StorageClass { get { return ExpandProperty(PropertyStorageClass); } }
		public override string ActionName { get { return "S3 Bucket Upload File"; } }

		#endregion

		public override bool OnExecute()
		{
			AWSCredentials credentials = null;

			// An empty access key means no explicit keys, so the SDK's fallback credential chain
			// supplies them.
			if (!string.IsNullOrEmpty(AccessKey))
			{
				credentials = new BasicAWSCredentials(AccessKey, SecretKey);
			}
			else
			{
				credentials = FallbackCredentialsFactory.GetCredentials();
			}

			AmazonS3Config config;
			// This default is not read when ServiceUrl is set, because a ServiceUrl takes
			// precedence and the log text then shows the URL.
			RegionEndpoint region = RegionEndpoint.USEast1;
			string URL = ServiceUrl;
			if (!string.IsNullOrEmpty(URL))
			{
				config = new AmazonS3Config()
				{
					ServiceURL = URL
				};
			}
			else
			{
				try
				{
					// Any failure resolving the name is reported and ends the action with false
					// before a client exists.
					region = RegionEndpoint.GetBySystemName(RegionEndPoint);
				}
				catch (Exception e)
				{
					SendMessage(string.Format("Retrieving region end point failed with [{0}].", e.Message), MessageType.Error);
					return false;
				}

				config = new AmazonS3Config()
				{
					RegionEndpoint = region
				};
			}

			if (TimeoutMilliseconds > 0)
				config.Timeout = TimeSpan.FromMilliseconds(TimeoutMilliseconds);

			S3StorageClass pStorageClass;
			try
			{
				// A failure parsing the StorageClass text is reported and stops the action before
				// a client is created.
				pStorageClass = S3StorageClass.FindValue(StorageClass);
			}
			catch (Exception e)
			{
				SendMessage(string.Format("Retrieving storage class failed with [{0}].", e.Message), MessageType.Error);
				return false;
			}

			using var client = new AmazonS3Client(credentials, config);

			var request = new TransferUtilityUploadRequest()
			{
				BucketName = this.BucketName,
				FilePath = this.FilePath,
				Key = this.S3Key,
				StorageClass = pStorageClass,
				DisablePayloadSigning = this.DisablePayloadSigning
			};

			S3CannedACL pCannedAcl = S3CannedACL.FindValue(CannedAcl);

			// NoACL means no ACL is sent, so the request's CannedACL stays unset.
			if (pCannedAcl != S3CannedACL.NoACL)
			{
				request.CannedACL = pCannedAcl;
			}

			request.UploadProgressEvent += RequestOnUploadProgressEvent;

			// Used only in messages: the region display name, or the ServiceUrl when one is
			// configured.
			string sRegion = string.IsNullOrEmpty(URL) ? region.DisplayName : URL;

			SendMessage(string.Format("Started upload of [{0}] to bucket [{1}] as [{2}] in region [{3}].", request.FilePath, request.BucketName, request.Key, sRegion), MessageType.Info);

			bool Success = false;

			using (var s3TransferUtility = new TransferUtility(client))
			{
				SendMessage(string.Format("Uploading [{0}] to bucket [{1}]...", request.FilePath, request.BucketName), MessageType.Info);

				_cancellationTokenSource = new CancellationTokenSource();

				try
				{
					// Blocks until the upload task ends; only AmazonS3Exception is caught here, so
					// other exceptions leave the method after the finally block runs.
					AsyncHelper.RunSync(() => s3TransferUtility.UploadAsync(request, _cancellationTokenSource.Token));
					Success = true;
				}
				catch (AmazonS3Exception e)
				{
					SendMessage(string.Format("Upload of [{0}] to bucket [{1}] in region [{2}] failed.", request.FilePath, request.BucketName, sRegion), MessageType.Error);
					SendMessage(string.Format("Upload start failed with [{0}].", e.Message), MessageType.Error);
					return false;
				}
				finally
				{
					// The finally block runs on success, failure or cancellation, but the abort
					// search starts only when terminate requested cancellation.
					if (_cancellationTokenSource.IsCancellationRequested)
					{
						try
						{
							SendMessage("Aborting upload...", MessageType.Info);
							SendMessage("Searching for upload id...", MessageType.Info);
							// The bucket's multipart uploads are listed and the first whose key
							// equals S3Key is taken; with two open uploads under one key, only the
							// first listed is aborted.
							var listRequest = new ListMultipartUploadsRequest
							{
								BucketName = request.BucketName
							};

							var listResult = AsyncHelper.RunSync(() => client.ListMultipartUploadsAsync(listRequest));

							var upload = listResult.MultipartUploads?.FirstOrDefault(x => x.Key == request.Key);
							bool aborted = false;

							if (upload != null)
							{
								SendMessage("Upload found stopping upload...", MessageType.Info);
								var abortResult = AsyncHelper.RunSync(() => client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest()
								{
									BucketName = request.BucketName,
									Key = upload.Key,
									UploadId = upload.UploadId
								}));

								// A NotFound status counts as not aborted, so the "failed to
								// abort" message follows.
								if (abortResult.HttpStatusCode != System.Net.HttpStatusCode.NotFound)
								{
									SendMessage(
										string.Format("Upload of [{0}] to bucket [{1}] in region [{2}] was aborted.",
											request.FilePath, request.BucketName, sRegion), MessageType.Error);

									SendMessage("Upload was aborted by user.", MessageType.Error);
									aborted = true;
								}
							}
							else
							{
								SendMessage("Upload was not found.", MessageType.Error);
							}

							if (!aborted)
								SendMessage(
								string.Format("Upload of [{0}] to bucket [{1}] in region [{2}] failed to abort.",
									request.FilePath, request.BucketName, sRegion), MessageType.Error);
						}
						catch (AmazonS3Exception e)
						{
							SendMessage(string.Format("Upload of [{0}] to bucket [{1}] in region [{2}] failed.", request.FilePath, request.BucketName, sRegion), MessageType.Error);
							SendMessage(string.Format("Upload abort failed with [{0}].", e.Message), MessageType.Error);
						}
					}

					// Cleared before disposal so a late terminate sees null and does not cancel a
					// disposed source.
					var cancellationTokenSource = _cancellationTokenSource;
					_cancellationTokenSource = null;
					cancellationTokenSource.Dispose();
				}
			}

			// Success is true only when UploadAsync returned without throwing; the progress bar is
			// then set to 100.
			if (Success)
			{
				Context.SendProgressMessage("Upload complete", 100);
				SendMessage(string.Format("Upload of [{0}] to bucket [{1}] as [{2}] in region [{3}].", request.FilePath, request.BucketName, request.Key, sRegion), MessageType.Success);
			}

			return Success;
		}

		private void RequestOnUploadProgressEvent(object sender, UploadProgressArgs uploadProgressArgs)
		{
			try
			{
				// A MissingContextException is swallowed, so a missing context drops this update
				// instead of throwing out of the SDK's event callback.
				Context.SendProgressMessage(
				string.Format("Uploading [{0}]", uploadProgressArgs.FilePath), uploadProgressArgs.PercentDone);
			}
			catch (MissingContextException)
			{
				
			}
		}

		public override void OnValidate(ICustomActionValidateContext validationContext)
		{
			if (string.IsNullOrEmpty(GetString(PropertyBucketName)))
				SendValidationError("Bucket name", "You must specify a bucket name.");

			if (string.IsNullOrEmpty(GetString(PropertyFilePath)))
				SendValidationError("File path", "You must specify a file to upload.");

			// Either a region name or a ServiceUrl is enough; the error appears only when both are
			// empty.
			if ((string.IsNullOrEmpty(GetString(PropertyRegionEndPoint))) && (string.IsNullOrEmpty(ServiceUrl)))
				SendValidationError("Region end point", "You must specify a S3 end point or ServiceUrl to connect to.");
		}
	}
}
