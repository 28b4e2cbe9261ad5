// Stand-in for the PowerShell runtime that hosts the package's commands in Visual Studio's
// Package Manager Console: only the members the helper assembly calls. Output goes to the console
// as PowerShell shows it, verbose and debug lines prefixed, errors on the error stream.
using System;

namespace System.Management.Automation
{
	/// <summary>
	/// The cmdlet whose streams the Logger writes to.
	/// </summary>
	public class PSCmdlet
	{
		private readonly PSHost _host = new PSHost();

		public PSHost Host
		{
			get { return _host; }
		}

		public void WriteDebug(string text)
		{
			Console.Out.WriteLine("DEBUG: " + text);
		}

		public void WriteVerbose(string text)
		{
			Console.Out.WriteLine("VERBOSE: " + text);
		}

		public void WriteError(ErrorRecord errorRecord)
		{
			Console.Error.WriteLine(errorRecord.ToString());
			Console.Error.WriteLine("    + CategoryInfo          : {0}: ({1}:) [], {2}", errorRecord.Category, errorRecord.TargetObject, errorRecord.Exception.GetType().Name);
			Console.Error.WriteLine("    + FullyQualifiedErrorId : {0}", errorRecord.ErrorId);
		}
	}

	public class PSHost
	{
		private readonly PSHostUserInterface _ui = new PSHostUserInterface();

		public PSHostUserInterface UI
		{
			get { return _ui; }
		}
	}

	public class PSHostUserInterface
	{
		public void WriteLine(string value)
		{
			Console.Out.WriteLine(value);
		}
	}

	public class ErrorRecord
	{
		public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
		{
			Exception = exception;
			ErrorId = errorId;
			Category = errorCategory;
			TargetObject = targetObject;
		}

		public Exception Exception { get; private set; }

		public string ErrorId { get; private set; }

		public ErrorCategory Category { get; private set; }

		public object TargetObject { get; private set; }

		/// <summary>
		/// PowerShell shows an error record by its exception's message.
		/// </summary>
		public override string ToString()
		{
			return Exception != null ? Exception.Message : ErrorId;
		}
	}

	public enum ErrorCategory
	{
		NotSpecified = 0
	}
}
