// Stand-in for Visual Studio's Package Manager Console: the package's PowerShell commands set
// their values in AppDomain data and construct the helper assembly's command class, as this does.
//   mono PackageManagerConsole.exe <Command> -Name value ... [-Switch]
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Melreza.WebStore.Client.Nuget.Powershell;

namespace PackageManagerConsole
{
	public static class Program
	{
		private const string Usage =
			"Usage: PackageManagerConsole.exe <Command> -Name value ...\n" +
			"  Install-MelrezaExtension -ServicesPath <uri> -StoreId <guid> -ExtensionPackagePath <file> [-Activate]\n" +
			"  Install-Package -ProjectPath <folder>\n" +
			"  Update-MelrezaConfiguration -ProjectPath <folder>\n" +
			"  Update-MelrezaClient -ProjectPath <folder> -ServicesPath <uri> -StoreId <guid>";

		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}

			// -Name value pairs; a name with no value after it is a switch and reads "True".
			var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 1; i < args.Length; i++)
			{
				string name = args[i].TrimStart('-');
				bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("-");
				parameters[name] = hasValue ? args[++i] : bool.TrueString;
			}

			AppDomain domain = AppDomain.CurrentDomain;
			domain.SetData("logger", new Logger(new PSCmdlet()));
			domain.SetData("handle", 0);
			domain.SetData("servicesPath", Get(parameters, "ServicesPath"));
			domain.SetData("storeId", Get(parameters, "StoreId"));
			domain.SetData("extensionPackagePath", Get(parameters, "ExtensionPackagePath"));
			domain.SetData("activate", Get(parameters, "Activate"));
			VsProject project = parameters.ContainsKey("ProjectPath") ? new VsProject(parameters["ProjectPath"]) : null;
			domain.SetData("project", project);

			try
			{
				switch (args[0].ToLowerInvariant())
				{
					case "install-melrezaextension":
						new InstallMelrezaExtensionCommand();
						break;
					case "install-package":
						new MelrezaClientConfigurator(project);
						break;
					case "update-melrezaconfiguration":
						new UpdateMelrezaConfigurationCommand();
						break;
					case "update-melrezaclient":
						new UpdateMelrezaClientCommand();
						break;
					default:
						Console.Error.WriteLine(Usage);
						return 2;
				}
			}
			catch (Exception ex)
			{
				// PowerShell reports an exception out of a constructor this way.
				Console.Error.WriteLine("Exception calling \".ctor\": \"{0}\"", ex.Message);
				return 1;
			}

			return 0;
		}

		private static string Get(Dictionary<string, string> parameters, string name)
		{
			string value;
			return parameters.TryGetValue(name, out value) ? value : null;
		}
	}
}
