using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
	/// <summary>
	/// The members a preprocessed text template calls: the output buffer, the template's
	/// parameters in Session and the errors that stop Initialize from reading them.
	/// </summary>
	public class ConstantsGeneratorBase
	{
		private readonly StringBuilder _generationEnvironment = new StringBuilder();

		private readonly CompilerErrorCollection _errors = new CompilerErrorCollection();

		private readonly ToStringInstanceHelper _toStringHelper = new ToStringInstanceHelper();

		protected StringBuilder GenerationEnvironment
		{
			get { return _generationEnvironment; }
		}

		public CompilerErrorCollection Errors
		{
			get { return _errors; }
		}

		/// <summary>
		/// The template's parameters by name; set it before calling Initialize.
		/// </summary>
		public virtual IDictionary<string, object> Session { get; set; }

		public ToStringInstanceHelper ToStringHelper
		{
			get { return _toStringHelper; }
		}

		public void Write(string textToAppend)
		{
			_generationEnvironment.Append(textToAppend);
		}

		public class ToStringInstanceHelper
		{
			/// <summary>
			/// Formats with the invariant culture, so numbers in the output do not depend on the
			/// machine; null gives an empty string.
			/// </summary>
			public string ToStringWithCulture(object objectToConvert)
			{
				return Convert.ToString(objectToConvert, CultureInfo.InvariantCulture);
			}
		}
	}

	public class WebStoreContextGeneratorBase : ConstantsGeneratorBase
	{
	}
}
