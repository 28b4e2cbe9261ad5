using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using Melreza.WebStore.Services.Contract.Data.Extension;
using Melreza.WebStore.Services.Contract.Data.Store;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
	/// <summary>
	/// Does its work in the constructor: generates a client per extension service of the store
	/// into the project's Melreza folder, merges their endpoints into the project's config, then
	/// regenerates WebStoreContextBase and Constants. The project comes from the "project"
	/// AppDomain data slot.
	/// </summary>
	public class UpdateMelrezaClientCommand : CommandBase
	{
		private const string OutDirectory = "Melreza";

		public UpdateMelrezaClientCommand()
		{
			try
			{
				// Failures are logged and then rethrown so the console still sees the command
				// fail.
				Update();
			}
			catch (Exception ex)
			{
				Logger.Instance.WriteError(ex, ex.ToString());

				throw;
			}
		}

		public void Update()
		{
			var project = (Project) AppDomain.CurrentDomain.GetData("project");

			ProjectItem configFile = project.GetProjectItem("web.config") ?? project.GetProjectItem("app.config");
			if (configFile == null)
			{
				string msg = "Neither web.config nor app.config can be found in the project";

				Logger.Instance.WriteError(new FileNotFoundException(msg), msg);

				return;
			}

			string configFilePath = configFile.FileNames[0];

			// svcutil writes the clients into this folder, so it must exist first.
			Directory.CreateDirectory(Path.Combine(project.GetProjectDir(), OutDirectory));

			Logger.Instance.WriteVerbose(string.Format("Updating the clients of store '{0}' from '{1}' into '{2}'", StoreId, ServicesPath, configFilePath));

			// The updater is lazy: the config is merged and saved only once it is enumerated to
			// the end.
			List<ExtensibilityServiceMetadata> serviceMetadatas = new List<ExtensibilityServiceMetadata>();
			foreach (ExtensibilityServiceMetadata metadata in new ExtensibilityServicesClientUpdater()
				.Update(ServicesPath, StoreId, configFilePath, project, OutDirectory, f => project.GetFileName(Path.Combine(OutDirectory, f))))
			{
				Logger.Instance.WriteVerbose(string.Format("Client of '{0}' service '{1}' generated", metadata.ExtensionCode, metadata.Name));
				serviceMetadatas.Add(metadata);
			}

			ExtensibilityHubMetadata[] hubMetadatas;
			ProductType[] productTypes;
			using (var context = new WebStoreContext(new WebStoreContextSettings(ServicesPath)))
			{
				hubMetadatas = context.ExtensibilityClient.GetHubs(StoreId);
				productTypes = context.AdministrationClient.GetProductTypes(StoreId);
			}

			var contextGenerator = new WebStoreContextGenerator();
			contextGenerator.Session = new Dictionary<string, object>
				{
					{ "serviceMetadatas", serviceMetadatas },
					{ "hubMetadatas", hubMetadatas }
				};
			contextGenerator.Initialize();

			var constantsGenerator = new ConstantsGenerator();
			constantsGenerator.Session = new Dictionary<string, object>
				{
					{ "productTypes", productTypes }
				};
			constantsGenerator.Initialize();

			List<string> files = serviceMetadatas.Select(m => m.Name + "Client.cs").ToList();
			files.Add(WriteFile(project, "WebStoreContextBase.generated.cs", contextGenerator.TransformText()));
			files.Add(WriteFile(project, "Constants.generated.cs", constantsGenerator.TransformText()));

			foreach (string file in files)
			{
				project.AddOrEditFile(Path.Combine(OutDirectory, file));
			}
		}

		private static string WriteFile(Project project, string fileName, string content)
		{
			File.WriteAllText(project.GetFileName(Path.Combine(OutDirectory, fileName)), content);

			return fileName;
		}
	}
}
