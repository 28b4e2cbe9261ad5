/*
 * Routes log messages to the PowerShell cmdlet it wraps. As a MarshalByRefObject it can be stored
 * in the AppDomain "logger" slot and called from other domains through a proxy; Instance returns
 * null when the slot is unset.
 */
using System;
using System.Management.Automation;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
	public class Logger
		: MarshalByRefObject
	{
		private readonly PSCmdlet _cmdlet;

		public Logger(PSCmdlet cmdlet)
		{
			_cmdlet = cmdlet;
		}

		public void WriteLine(string entry)
		{
			_cmdlet.Host.UI.WriteLine(entry);
		}

		public void WriteDebug(string entry)
		{
			_cmdlet.WriteDebug(entry);
		}

		public void WriteVerbose(string entry)
		{
			_cmdlet.WriteVerbose(entry);
		}

		public void WriteError(Exception ex, string entry)
		{
			_cmdlet.WriteError(new ErrorRecord(ex, entry, ErrorCategory.NotSpecified, null));
		}

		public static Logger Instance
		{
			get
			{
				return (Logger) AppDomain.CurrentDomain.GetData("logger");
			}
		}
	}
}
