using System;
using System.Runtime.Serialization;

namespace Fenrivo.WebForms
{
	/// <summary>
	/// A value the user entered was refused. FieldName travels with the exception's JSON, so the
	/// browser can point at the field.
	/// </summary>
	[Serializable]
	public class FormValidationException : Exception
	{
		public FormValidationException(string fieldName, string message) : base(message)
		{
			FieldName = fieldName;
		}

		public string FieldName { get; }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(FieldName), FieldName);
		}
	}
}
