using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.S3.Actions
{
	/// <summary>
	/// Base for the S3 actions: the connection properties they share, and Execute and Validate
	/// sealed so that every action reports an unexpected failure the same way, with its name.
	/// </summary>
	public abstract class S3BaseAction : StandardAction
	{
		protected const string PropertyAccessKey = "AccessKey";
		protected const string PropertySecretKeyToken = "SecretKeyToken";
		protected const string PropertyServiceUrl = "ServiceUrl";
		protected const string PropertyDisablePayloadSigning = "DisablePayloadSigning";

		public abstract string ActionName { get; }
		public abstract bool OnExecute();
		public abstract void OnValidate(ICustomActionValidateContext validationContext);

		#region Connection properties

		public string AccessKey { get { return ExpandProperty(PropertyAccessKey); } }

		/// <summary>
		/// The stored token is decrypted first and then expanded, as the other actions read their
		/// passwords.
		/// </summary>
		public string SecretKey { get { return ExpandExpression(Context.DecryptString(GetString(PropertySecretKeyToken))); } }

		/// <summary>
		/// A service URL, such as an S3-compatible server's, replaces the region's end point.
		/// </summary>
		public string ServiceUrl { get { return ExpandProperty(PropertyServiceUrl); } }

		public bool DisablePayloadSigning { get { return (bool)GetProperty(PropertyDisablePayloadSigning); } }

		#endregion

		public sealed override bool Execute()
		{
			try
			{
				return OnExecute();
			}
			catch (Exception e)
			{
				SendMessage(String.Format("{0} action failed. {1}", ActionName, e.Message), MessageType.Error);
				return false;
			}
		}

		public sealed override void Validate()
		{
			OnValidate(ValidateContext);
		}
	}
}
