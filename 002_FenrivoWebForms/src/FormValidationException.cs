using System;

namespace Fenrivo.WebForms
{
	/// <summary>
	/// A value the user entered was refused. GetData's exception JSON carries FieldName, so the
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
	}
}
