/*
 * Generates WCF client code and configuration for the extension services a store exposes, and
 * keeps a project's config file in step with them. Update asks the services host for the store's
 * service list. For each service it runs svcutil against the single WSDL to write a client class
 * and a temporary config, and MergeConfigEndpoint then copies the matching endpoint and its
 * binding into the loaded config document. After the loop, CleanProjectFiles drops endpoints under
 * the services path that no longer match a listed service, together with their bindings and
 * generated files, and the document is saved. Update is an iterator, so none of this runs until
 * the caller enumerates it, and the config file is written only once enumeration reaches the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using System.Xml.XPath;
using EnvDTE;
using Melreza.WebStore.Client;
using Melreza.WebStore.Services.Contract.Data.Extension;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Process = System.Diagnostics.Process;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
	internal class ExtensibilityServicesClientUpdater
	{
		/// <summary>
		/// Splits a service address into its parts; the store segment is optional, which is what
		/// separates seller services from platform ones. For
		/// ".../api/store/{id}/extensions/Shop.Tax/Tax.svc?singleWsdl" the groups are: path
		/// ".../api", storeId {id}, extensionCode "Shop.Tax", serviceName "Tax" and query
		/// "?singleWsdl".
		/// </summary>
		private static readonly Regex _addressRegex =
			new Regex(
				@"(?<path>.*?)/?(store/(?<storeId>.+))?/extensions/(?<extensionCode>.+)/(?<serviceName>.*)\.svc(?<query>.*)?$",
				RegexOptions.Compiled | RegexOptions.IgnoreCase);
		
		/// <summary>
		/// Yields each service's metadata after its client file and config entry are produced.
		/// servicesPath is joined to relative parts by plain formatting, so it is expected to end
		/// with a slash. fullPathRetriever maps a generated file name to the path svcutil writes it
		/// to.
		/// </summary>
		public IEnumerable<ExtensibilityServiceMetadata> Update(Uri servicesPath, Guid storeId, string configFilePath, Project project, string outDirectory, Func<string, string> fullPathRetriever)
		{
			// The config is loaded once and edited in memory for every service; it is saved only
			// after the loop and the cleanup finish.
			XDocument document = XDocument.Load(configFilePath);

			IEnumerable<ExtensibilityServiceMetadata> metadatas = Enumerable.Empty<ExtensibilityServiceMetadata>();

			IExtensibilityServiceClient extensibilityClient = DependencyResolver.Instance
				.Resolve<IServiceClientFactory>()
				.CreateClient<IExtensibilityServiceClient>(new WebStoreContextSettings(servicesPath));

			try
			{
				// The client is closed in the finally block whether or not GetServices throws; if
				// it throws, the exception leaves Update before any svcutil work starts.
				metadatas = extensibilityClient.GetServices(storeId);
			}
			finally
			{
			    // Close can itself fail on a faulted or timed-out channel; Abort then tears the
			    // channel down without throwing, so cleanup does not replace an earlier exception.
			    // Dispose is called as well when the client implements IDisposable.
			    var clientCommunication = extensibilityClient as ICommunicationObject;
			    if (clientCommunication != null)
			    {
                    try
                    {
                        clientCommunication.Close();
                    }
                    catch (FaultException)
                    {
                        clientCommunication.Abort();
                    }
                    catch (CommunicationException)
                    {
                        clientCommunication.Abort();
                    }
                    catch (TimeoutException)
                    {
                        clientCommunication.Abort();
                    }
                }
                var clientDisposable = extensibilityClient as IDisposable;
                if (clientDisposable != null)
                    clientDisposable.Dispose();
            }

			foreach (ExtensibilityServiceMetadata metadata in metadatas)
			{
			    string address;

                if (metadata is PlatformExtensibilityServiceMetadata)
                {
                    address = string.Format(
                        "{0}extensions/{1}/{2}.svc",
                        servicesPath,
                        metadata.ExtensionCode,
                        metadata.Name);
                }
                else if (metadata is SellerExtensibilityServiceMetadata)
                {
                    address = string.Format(
                        "{0}store/{1}/extensions/{2}/{3}.svc",
                        servicesPath,
                        storeId,
                        metadata.ExtensionCode,
                        metadata.Name);
                }
                else
                {
                    throw new NotSupportedException();
                }

                string wsdl = string.Format("{0}?singleWsdl", address);
			    // The client file is named after the service, so Tax becomes TaxClient.cs;
			    // DeleteServiceClientFile rebuilds the same name from an address.
			    string fileName = metadata.Name + "Client.cs";
				// A random temp name keeps each service's generated config apart; the file is
				// deleted once merged.
				string tmpConfigFilePath = Path.Combine(Path.GetTempPath(), string.Format("{0}.config", Path.GetRandomFileName()));
				// "*" maps every contract namespace to one CLR namespace. Dots in the code become
				// underscores, so "Shop.Tax" gives Melreza.WebStore.Client.Shop_Tax.
				string commandLine = String.Format(
					"\"{0}\"" +
					" /o:\"{1}\"" +
					" /namespace:\"*,Melreza.WebStore.Client.{2}\"" +
					" /config:\"{3}\"",
					SanitizeArgument(wsdl),
					SanitizeArgument(fullPathRetriever(fileName)),
					SanitizeArgument(metadata.ExtensionCode.Replace('.', '_')),
					tmpConfigFilePath);


				// Shell execution is turned off because output redirection requires it, and no
				// console window is shown.
				var startInfo = new ProcessStartInfo(GetSvcUtilPath(), commandLine);
				startInfo.CreateNoWindow = true;
				startInfo.RedirectStandardOutput = true;
				startInfo.UseShellExecute = false;
				Trace.Write(string.Format("svcutil : {0} {1}", startInfo.FileName, startInfo.Arguments));
				// Blocks until svcutil exits so the temp config is complete before it is merged. Its
				// output is read to the end first, so a full pipe cannot keep it from exiting.
				using (Process svcutil = Process.Start(startInfo))
				{
					svcutil.StandardOutput.ReadToEnd();
					svcutil.WaitForExit();
				}

				// MergeConfigEndpoint reports its own failures only to Trace, so the temp file is
				// deleted and the service is yielded even when merging failed.
				MergeConfigEndpoint(servicesPath, storeId, document, configFilePath, tmpConfigFilePath, metadata, address);
                File.Delete(tmpConfigFilePath);

				yield return metadata;
			}

			// Runs after every metadata has been yielded, and reuses the same metadatas sequence
			// to decide which endpoints are still wanted.
			CleanProjectFiles(project, outDirectory, document, metadatas, servicesPath);

			document.Save(configFilePath);
		}

		/// <summary>
		/// Strips double quotes so a value cannot end its quoted argument early. Trailing
		/// backslashes are removed because a backslash right before the closing quote would be read
		/// as escaping it, so "C:\out\" becomes "C:\out". Null passes through and formats as an
		/// empty argument.
		/// </summary>
		private static string SanitizeArgument(string value)
		{
			if (value == null)
			{
				return null;
			}

			return value.Replace("\"", string.Empty).TrimEnd('\\');
		}

		private void MergeConfigEndpoint(Uri servicesPath, Guid storeId, XDocument document, string configFilePath, string tmpConfigFilePath, ExtensibilityServiceMetadata metadata, string address)
		{
			try
			{
				// Reads svcutil's config for this service; if the file is missing, control goes to
				// the FileNotFoundException handler and nothing is merged.
				XDocument tmpDocument = XDocument.Load(tmpConfigFilePath);
				Uri addressUri = new Uri(address);

				XElement serviceModelElement = GetServiceModelElement(document);
				XElement clientElement = serviceModelElement.Element("client");

				// An existing endpoint whose address equals this service's address, ignoring case,
				// means the service is already configured.
				XElement existingEndpoint = clientElement
					.XPathSelectElements("//endpoint")
					.Where(x => address.Equals(x.Attribute("address").Value, StringComparison.OrdinalIgnoreCase))
					.FirstOrDefault();

				// svcutil may write several endpoints for one service; the first whose scheme and
				// port match the requested address is used, so an https address picks the https
				// endpoint.
				XElement newEndpoint = GetServiceModelElement(tmpDocument).Element("client")
					.XPathSelectElements("//endpoint")
					.Where(x =>
						{
							Uri endpointAddress = new Uri(x.Attribute("address").Value);
							return addressUri.Scheme == endpointAddress.Scheme &&
							       addressUri.Port == endpointAddress.Port;
							})
					.FirstOrDefault();

				// Nothing changes when svcutil produced no matching endpoint or when the config
				// already has one for this address.
				if (newEndpoint == null)
				{
					return;
				}

				if (existingEndpoint != null)
				{
					return;
				}

				// An address the regex cannot parse is left out of the config entirely.
				Match match = _addressRegex.Match(address);
				if (!match.Success)
				{
					return;
				}

				string extensionCode = match.Groups["extensionCode"].Value;
				string serviceName = match.Groups["serviceName"].Value;

				Guid addressStoreId;
				// For a seller address, the rebuilt form is used only when the parsed store id,
				// extension code (any case) and service name (exact case) all match this service;
				// otherwise the incoming address is kept. A platform address is always rebuilt
				// from servicesPath.
				if (match.Groups["storeId"].Success)
				{
					if (Guid.TryParse(match.Groups["storeId"].Value, out addressStoreId)
						&& addressStoreId == storeId
						&& string.Equals(extensionCode, metadata.ExtensionCode, StringComparison.OrdinalIgnoreCase)
						&& string.Equals(serviceName, metadata.Name))
					{
						address = string.Format(
							"{0}store/{1}/extensions/{2}/{3}.svc",
							servicesPath,
							storeId,
							extensionCode,
							metadata.Name);
					}
                }
				else
				{
				    address = string.Format(
                        "{0}extensions/{1}/{2}.svc",
                        servicesPath,
                        extensionCode,
                        metadata.Name);
				}

				// The endpoint added to the config carries the address built here rather than the
				// one svcutil wrote.
				if (newEndpoint.Attribute("address").Value != address)
				{
					newEndpoint.Attribute("address").Value = address;
				}
				clientElement.Add(newEndpoint);

				// A missing bindingConfiguration attribute throws here into the general handler,
				// after the endpoint has already been added.
				string bindingConfigurationName = newEndpoint.Attribute("bindingConfiguration").Value;

			    // The binding is looked up by the name the endpoint refers to, ignoring case, in
			    // both the temp config and the project config.
			    XElement newBindingElement = GetServiceModelElement(tmpDocument).Element("bindings")
                    .XPathSelectElements("//binding")
                    .Where(o => o.Attribute("name").Value.Equals(bindingConfigurationName, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();

                XElement bindingsElement = GetServiceModelElement(document).Element("bindings");

			    XElement existingBindingElement =
			        bindingsElement.XPathSelectElements("//binding").Where(
			            o => o.Attribute("name").Value.Equals(bindingConfigurationName, StringComparison.OrdinalIgnoreCase))
			            .FirstOrDefault();

			    // A binding is copied only when the project config lacks one of that name, so a
			    // binding shared by several endpoints is added once. It goes under an element of
			    // the same binding type, such as basicHttpBinding, which is created if missing.
			    if (newBindingElement != null && existingBindingElement == null)
			    {
                    XElement newBindingParentElement = newBindingElement.Parent;
                    XElement parentToAppendElement = bindingsElement.Element(newBindingParentElement.Name);
                    if (parentToAppendElement == null)
			        {
                        parentToAppendElement = new XElement(newBindingParentElement.Name);
                        bindingsElement.Add(parentToAppendElement);		            
			        }

                    parentToAppendElement.Add(newBindingElement);
			    }

			}
			catch (FileNotFoundException e)
			{
				// Every failure is only traced, so one bad service does not stop Update from
				// moving on to the next.
				Trace.WriteLine(string.Format("FileNotFoundException thrown : {0}", e.Message));
			}
			catch (Exception e)
			{
				Trace.WriteLine(string.Format("Exception thrown : {0}", e.Message));
			}
		}

		/// <summary>
		/// Removes config entries, bindings and client files for services that are no longer
		/// listed. Only endpoints whose address starts with servicesPath are considered.
		/// </summary>
		private void CleanProjectFiles(Project project, string outDirectory, XDocument document, IEnumerable<ExtensibilityServiceMetadata> metadatas, Uri servicesPath)
		{
			// Both queries are lazy and re-read the document each time they are enumerated, so
			// they reflect removals made in the loop.
			IEnumerable<XElement> endpoints = GetServiceModelElement(document)
				.XPathSelectElements("client/endpoint")
				.Where(x => x.Attribute("address").Value.StartsWith(servicesPath.ToString()));

			IEnumerable<XElement> allBindings = GetServiceModelElement(document)
                .XPathSelectElements("bindings/*/binding");

			// Pruning happens only when the counts differ; with equal counts every endpoint is
			// kept.
			if (endpoints.Count() != metadatas.Count())
			{
				// Walking backward by index over the re-evaluated query keeps the lower indices
				// valid after the endpoint at index i is removed.
				for (int i = endpoints.Count() - 1; i > -1; i--)
				{
					XElement endpoint = endpoints.ElementAt(i);
					string endpointName = endpoint.Attribute("name").Value;
				    string endpointBinding = endpoint.Attribute("binding").Value;
					string endpointBindingConfiguration = endpoint.Attribute("bindingConfiguration").Value;

					// An endpoint survives when its name ends with some service's name, ignoring
					// case; "BasicHttpBinding_ITax" is kept while a service named Tax is listed.
					ExtensibilityServiceMetadata metadata =
						metadatas.FirstOrDefault(m => endpointName.EndsWith(m.Name, StringComparison.OrdinalIgnoreCase));
					if (metadata == null)
					{
					    XElement parentElement = endpoint.Parent;
						endpoint.Remove();
                        // The address is read from the detached element, which still holds its
                        // attributes.
                        DeleteServiceClientFile(project, outDirectory, endpoint.Attribute("address").Value );

					    if (parentElement.IsEmpty)
					    {
					        parentElement.Remove();
					    }

                        // The binding to drop must match both the endpoint's bindingConfiguration
                        // name and its binding type, which is the parent element's name. For
                        // example, binding="basicHttpBinding" with
                        // bindingConfiguration="BasicHttpBinding_ITax" selects
                        // basicHttpBinding/binding[@name="BasicHttpBinding_ITax"].
                        var binding = allBindings.Where(b => b.Attribute("name").Value.Equals(endpointBindingConfiguration, StringComparison.OrdinalIgnoreCase) && b.Parent.Name.LocalName.Equals(endpointBinding, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
					    if (binding != null)
					    {
					        binding.Remove();
					    }

					}
				    
				}
			}

		    // GetServiceModelElement ensures bindings and client exist, so the Element calls below
		    // are not null. The inner elements are handled before serviceModel itself is checked.
		    XElement serviceModelElement = GetServiceModelElement(document);

            serviceModelElement.Element("bindings").RemoveIfEmpty();
            serviceModelElement.Element("client").RemoveIfEmpty();

		    serviceModelElement.RemoveIfEmpty();
		}

		/// <summary>
		/// Finds the generated client file by rebuilding its name from the service name in the
		/// address. An address the regex cannot parse, or a file absent from the project, leaves
		/// the project unchanged.
		/// </summary>
		private void DeleteServiceClientFile(Project project, string outDirectory, string address)
		{
			Match match = _addressRegex.Match(address);
			if (match.Success)
			{
				string serviceName = match.Groups["serviceName"].Value;
			    string clientClassFileName = string.Format("{0}Client.cs", serviceName);
				
				ProjectItem clientFile = project.GetProjectItem(Path.Combine(outDirectory, clientClassFileName));
				if (clientFile == null)
					return;

				clientFile.Delete();
			}
		}

		private string GetSvcUtilPath()
		{
			// Reads the local machine's 32-bit registry view under the Windows SDK key, so on
			// 64-bit Windows it sees the keys that 32-bit installers register.
			return FindRegistryValueUnderKey("SOFTWARE\\Microsoft\\Microsoft SDKs\\Windows", "InstallationFolder", Microsoft.Win32.RegistryView.Registry32);
		}

		/// <summary>
		/// Looks two key levels below registryBaseKeyName (SDK version, then component) for folders
		/// named by registryValueName that contain svcutil.exe, and returns the newest one. Throws
		/// when the base key is missing or no folder holds the file.
		/// </summary>
		private string FindRegistryValueUnderKey(string registryBaseKeyName, string registryValueName, Microsoft.Win32.RegistryView registryView)
		{
			const string svcUtilFileName = "svcutil.exe";

			List<string> svcUtilCandidates = new List<string>();

			using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registryView))
			{
				using (Microsoft.Win32.RegistryKey parentKey = baseKey.OpenSubKey(registryBaseKeyName))
				{
					if (parentKey == null)
					{
						throw new Exception("No svcutil.exe found");
					}

					foreach (var childSubKeyName in parentKey.GetSubKeyNames())
					{
						// Path.Combine yields backslash-separated names on Windows, matching
						// registry key paths; subkeys are opened from baseKey.
						using (Microsoft.Win32.RegistryKey childKey = baseKey.OpenSubKey(Path.Combine(registryBaseKeyName, childSubKeyName)))
						{
							if (childKey == null)
							{
								continue;
							}

							foreach (var keyName in childKey.GetSubKeyNames())
							{
								using (Microsoft.Win32.RegistryKey componentKey = baseKey.OpenSubKey(Path.Combine(registryBaseKeyName, childSubKeyName, keyName)))
								{
									if (componentKey == null)
									{
										continue;
									}

									// Components lacking the value, or whose folder has no
									// svcutil.exe, are skipped.
									var folderValue = componentKey.GetValue(registryValueName);
									if (folderValue == null)
									{
										continue;
									}

									var possibleSvcUtilPath = Path.Combine(folderValue.ToString(), svcUtilFileName);
									if (!File.Exists(possibleSvcUtilPath))
									{
										continue;
									}

									svcUtilCandidates.Add(possibleSvcUtilPath);
								}
							}
						}
					}

					// Candidates are ordered by their product version, newest first, and the first
					// is used.
					var svcUtilInstalledPath = svcUtilCandidates
                        .Select(p => new { Path = p, Info = FileVersionInfo.GetVersionInfo(p) })
                        .OrderByDescending(o => new Version(o.Info.ProductMajorPart, o.Info.ProductMinorPart, o.Info.ProductBuildPart, o.Info.ProductPrivatePart))
                        .Select(o => o.Path)
						.FirstOrDefault();

					if (string.IsNullOrEmpty(svcUtilInstalledPath))
					{
						throw new Exception("No svcutil.exe found");
					}

                    return svcUtilInstalledPath;
				}
			}
		}

		/// <summary>
		/// Returns the system.serviceModel element that applies to the whole site, with bindings
		/// and client children in place. A location element counts only when its path is missing,
		/// empty or "."; failing that, a top-level system.serviceModel is used, and failing both,
		/// EnsureNode supplies one.
		/// </summary>
		private XElement GetServiceModelElement(XDocument document)
		{
            XElement serviceModelElement = document
                .Root
                .Elements("location")
                .Where(e => e.Attribute("path") == null || string.IsNullOrEmpty(e.Attribute("path").Value) || e.Attribute("path").Value == ".")
                .SelectMany(e => e.Elements("system.serviceModel"))
                .FirstOrDefault();

            if (serviceModelElement == null)
            {
		        serviceModelElement = document.Root.Elements("system.serviceModel").FirstOrDefault();
            }

			if (serviceModelElement == null)
			{
				serviceModelElement = document.Root.EnsureNode("system.serviceModel", null, null, false);
			}

			serviceModelElement.EnsureNode("bindings", null, null, true);
			serviceModelElement.EnsureNode("client", null, null, false);

			return serviceModelElement;
		}
	}
}
