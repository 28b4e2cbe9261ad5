/*
 * Drives the package's commands and its configurator and checks what they leave behind in the
 * temporary folder, in the lines a local services server prints, and on Console.Error. Each test
 * stores its inputs as AppDomain data and then only constructs the command, so the command's
 * constructor does all the work. The constructor and Dispose wrap every test: before it they clear
 * the shared data and redirect the console, and after it they restore the console and delete the
 * folder. Console writers and AppDomain data belong to the whole process, so the assembly turns
 * off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Xml.Linq;
using Melreza.WebStore.Client.Nuget.Powershell;
using PackageManagerConsole;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melreza.WebStore.Client.Nuget.Powershell.Tests
{
	/// <summary>
	/// Runs the commands as the console does: values in AppDomain data, the Logger on a cmdlet
	/// whose output is read back from the console.
	/// </summary>
	public class CommandTests : IDisposable
	{
		/// <summary>
		/// Store ID that the data file must give to the seller 'acme'; the install test expects the
		/// server to name that seller for it.
		/// </summary>
		private const string AcmeStoreId = "dcafd470-b122-11e0-a00b-0800200c9a66";

		/// <summary>
		/// The services data file, expected in the test assembly's base directory;
		/// UpdateMelrezaClient reads it as is and also saves a reduced copy of it.
		/// </summary>
		private static readonly string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebStore.xml");

		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own random folder.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		/// <summary>
		/// These are the writers in place before the test, kept so Dispose can put them back.
		/// </summary>
		private readonly TextWriter _consoleOut = Console.Out;

		private readonly TextWriter _consoleError = Console.Error;

		/// <summary>
		/// Collects all that is written to Console.Error, which is where the cmdlet's WriteError
		/// sends a reported error, so tests can assert on its text.
		/// </summary>
		private readonly StringWriter _error = new StringWriter();

		public CommandTests()
		{
			Directory.CreateDirectory(_folder);
			// Standard output goes to a throwaway writer, which keeps verbose, debug and host
			// lines out of the run without checking them.
			Console.SetOut(new StringWriter());
			Console.SetError(_error);
			// Clears every input a command reads, so a value set by an earlier test, such as
			// "activate", can't leak into the next one.
			foreach (string name in new[] { "project", "servicesPath", "storeId", "extensionPackagePath", "activate" })
			{
				AppDomain.CurrentDomain.SetData(name, null);
			}
			// The commands get their Logger from AppDomain data under "logger"; its cmdlet writes
			// through Console, so reported errors land in _error.
			AppDomain.CurrentDomain.SetData("logger", new Logger(new PSCmdlet()));
		}

		public void Dispose()
		{
			Console.SetOut(_consoleOut);
			Console.SetError(_consoleError);
			// Deletes the folder recursively, together with the packages, config files and
			// generated sources the test wrote into it.
			Directory.Delete(_folder, true);
		}

		[Fact]
		public void InstallMelrezaExtension_uploads_the_package_to_the_seller_of_the_store()
		{
			// The package has four bytes, so the server's "4 bytes" line and the byte comparison
			// below both point to this exact file.
			string package = Path.Combine(_folder, "extension.zip");
			File.WriteAllBytes(package, new byte[] { 1, 2, 3, 4 });
			string installed = Path.Combine(_folder, "installed");

			// The server stores each installed package under installed, in one subfolder per
			// seller, and prints a line for each install.
			using (var server = new WebStoreServer(DataFile, installed))
			{
				AppDomain.CurrentDomain.SetData("servicesPath", server.ServicesPath.ToString());
				AppDomain.CurrentDomain.SetData("storeId", AcmeStoreId);
				AppDomain.CurrentDomain.SetData("extensionPackagePath", package);
				// The value is upper case, yet the server's line must still end with "activated:
				// True".
				AppDomain.CurrentDomain.SetData("activate", "TRUE");

				new InstallMelrezaExtensionCommand();

				// WaitFor returns the first printed line that holds "Installed", so both asserts
				// look at the same line.
				Assert.Contains("4 bytes for seller 'acme'", server.WaitFor("Installed"));
				Assert.EndsWith("activated: True", server.WaitFor("Installed"));
				// Single fails unless exactly one file sits in the seller's folder, and that
				// file's bytes must equal the package's.
				Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(Directory.GetFiles(Path.Combine(installed, "acme")).Single()));

				// A store that no seller has is reported, and nothing more is installed.
				AppDomain.CurrentDomain.SetData("storeId", Guid.NewGuid().ToString());

				new InstallMelrezaExtensionCommand();

				Assert.Contains("Can't find active store with ID", _error.ToString());
				// Counting the files in every subfolder shows that the second run added nothing
				// anywhere.
				Assert.Single(Directory.GetFiles(installed, "*", SearchOption.AllDirectories));
			}
		}

		[Fact]
		public void InstallMelrezaExtension_reports_a_missing_package_without_calling_the_services()
		{
			// Nothing listens at this path and no server is started, so the expected message can
			// only come from the package check the command makes before any call.
			AppDomain.CurrentDomain.SetData("servicesPath", WebStoreServer.FreeServicesPath().ToString());
			AppDomain.CurrentDomain.SetData("storeId", AcmeStoreId);
			AppDomain.CurrentDomain.SetData("extensionPackagePath", Path.Combine(_folder, "missing.zip"));

			new InstallMelrezaExtensionCommand();

			Assert.Contains("ExtensionPackagePath can't be found", _error.ToString());
		}

		[Fact]
		public void InstallPackage_adds_the_client_configuration_once()
		{
			string configFile = Path.Combine(_folder, "Web.config");
			File.WriteAllText(configFile, "<configuration><system.web><compilation debug=\"true\" /></system.web></configuration>");
			var project = new VsProject(_folder);

			// The configurator runs on construction. Running it a second time must leave the file
			// exactly as the first run left it.
			new MelrezaClientConfigurator(project);
			string once = File.ReadAllText(configFile);
			new MelrezaClientConfigurator(project);

			Assert.Equal(once, File.ReadAllText(configFile));
			XElement root = XDocument.Parse(once).Root;
			// configSections must be the first child of configuration, as the .NET configuration
			// system requires, even though the file began with system.web.
			Assert.Equal("configSections", root.Elements().First().Name.LocalName);
			Assert.Equal("Melreza.WebStore.Configuration.WebStoreClientConfiguration, Melreza.WebStore.Client", root.Element("configSections").Element("sectionGroup").Element("section").Attribute("type").Value);
			Assert.Equal("http://localhost/admin/services/", root.Element("melreza").Element("webStoreClient").Attribute("servicesPath").Value);
			// The compilation element that was already there survives the merge.
			Assert.NotNull(root.Element("system.web").Element("compilation"));
			Assert.Equal("WebStoreMembership", root.Element("system.web").Element("membership").Attribute("defaultProvider").Value);
			// Exactly one provider, named WebStoreProfile, so the second run added no duplicate
			// add element.
			Assert.Equal(new[] { "WebStoreProfile" }, root.Element("system.web").Element("profile").Element("providers").Elements("add").Select(a => a.Attribute("name").Value));
		}

		[Fact]
		public void InstallPackage_writes_into_the_location_of_the_whole_site()
		{
			string configFile = Path.Combine(_folder, "app.config");
			File.WriteAllText(configFile, "<configuration><location path=\"admin\" /><location path=\".\"><system.web /></location></configuration>");

			new MelrezaClientConfigurator(new VsProject(_folder));

			XElement root = XDocument.Load(configFile).Root;
			// Single also fails if the configurator added a second "." location.
			XElement site = root.Elements("location").Single(l => l.Attribute("path").Value == ".");
			Assert.NotNull(root.Element("configSections"));
			// configSections stays at the root, while the client section and membership go into
			// the "." location and not into the root.
			Assert.Null(root.Element("melreza"));
			Assert.NotNull(site.Element("melreza").Element("webStoreClient"));
			Assert.NotNull(site.Element("system.web").Element("membership"));
			// The admin location must get no child elements.
			Assert.False(root.Elements("location").Single(l => l.Attribute("path").Value == "admin").HasElements);
		}

		[Fact]
		public void UpdateMelrezaClient_generates_the_clients_and_drops_those_of_services_gone()
		{
			string configFile = Path.Combine(_folder, "web.config");
			File.WriteAllText(configFile, "<configuration />");
			// The folder the command writes the generated client sources into.
			string melreza = Path.Combine(_folder, "Melreza");
			// Unlike the install command, this command also reads the project from AppDomain data.
			AppDomain.CurrentDomain.SetData("project", new VsProject(_folder));
			AppDomain.CurrentDomain.SetData("storeId", AcmeStoreId);
			Uri servicesPath;

			using (var server = new WebStoreServer(DataFile, _folder))
			{
				servicesPath = server.ServicesPath;
				AppDomain.CurrentDomain.SetData("servicesPath", servicesPath.ToString());

				new UpdateMelrezaClientCommand();
			}

			// Sorting by ordinal makes the check independent of GetFiles' order; the folder must
			// hold exactly these four files.
			Assert.Equal(
				new[] { "Constants.generated.cs", "PricingClient.cs", "RatesClient.cs", "WebStoreContextBase.generated.cs" },
				Directory.GetFiles(melreza).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
			// The extension code "Acme.Shipping" becomes the namespace part "Acme_Shipping".
			Assert.Contains("namespace Melreza.WebStore.Client.Acme_Shipping", File.ReadAllText(Path.Combine(melreza, "RatesClient.cs")));
			Assert.Equal(
				new[] { servicesPath + "extensions/Shop.Tax/Pricing.svc", servicesPath + "store/" + AcmeStoreId + "/extensions/Acme.Shipping/Rates.svc" },
				Endpoints(configFile).Select(e => e.Attribute("address").Value));
			// A binding is named BasicHttpBinding_ followed by the service name.
			Assert.Equal(new[] { "BasicHttpBinding_Pricing", "BasicHttpBinding_Rates" }, Bindings(configFile));
			string context = File.ReadAllText(Path.Combine(melreza, "WebStoreContextBase.generated.cs"));
			Assert.Contains("public Melreza.WebStore.Client.Acme_Shipping.Rates RatesClient", context);
			Assert.Contains("public OrdersHub Orders { get; private set; }", context);
			Assert.DoesNotContain("Points", context);
			Assert.Contains("public static class t_shirt", File.ReadAllText(Path.Combine(melreza, "Constants.generated.cs")));

			// The seller's service is taken out of the data: its endpoint, binding and client go,
			// the platform's stay, once.
			string reducedDataFile = Path.Combine(_folder, "WebStore.xml");
			// Removes only the Rates service from the full data and saves the copy into the
			// temporary folder.
			XDocument data = XDocument.Load(DataFile);
			data.Descendants("service").Single(s => s.Attribute("name").Value == "Rates").Remove();
			data.Save(reducedDataFile);

			// The second server listens on the first run's path, because AppDomain data still
			// holds that servicesPath.
			using (new WebStoreServer(reducedDataFile, _folder, servicesPath))
			{
				new UpdateMelrezaClientCommand();
			}

			Assert.False(File.Exists(Path.Combine(melreza, "RatesClient.cs")));
			Assert.True(File.Exists(Path.Combine(melreza, "PricingClient.cs")));
			// Exactly one endpoint remains, so the Pricing endpoint was neither dropped nor added
			// twice.
			Assert.Equal(new[] { "BasicHttpBinding_Pricing" }, Endpoints(configFile).Select(e => e.Attribute("name").Value));
			Assert.Equal(new[] { "BasicHttpBinding_Pricing" }, Bindings(configFile));
			Assert.DoesNotContain("RatesClient", File.ReadAllText(Path.Combine(melreza, "WebStoreContextBase.generated.cs")));
		}

		[Fact]
		public void UpdateMelrezaClient_reports_a_services_path_with_no_server()
		{
			string configFile = Path.Combine(_folder, "web.config");
			File.WriteAllText(configFile, "<configuration />");
			AppDomain.CurrentDomain.SetData("project", new VsProject(_folder));
			AppDomain.CurrentDomain.SetData("storeId", AcmeStoreId);
			AppDomain.CurrentDomain.SetData("servicesPath", WebStoreServer.FreeServicesPath().ToString());

			// Any exception type passes, but its message must also appear on the error stream.
			Exception ex = Assert.ThrowsAny<Exception>(() => new UpdateMelrezaClientCommand());

			Assert.Contains(ex.Message, _error.ToString());
			// A failed run leaves the config file exactly as it was written.
			Assert.Equal("<configuration />", File.ReadAllText(configFile));
		}

		/// <summary>
		/// Returns the endpoints under system.serviceModel/client in document order. If a section
		/// is absent, Element returns null and the chain throws NullReferenceException, which fails
		/// the test.
		/// </summary>
		private static XElement[] Endpoints(string configFile)
		{
			return XDocument.Load(configFile).Root.Element("system.serviceModel").Element("client").Elements("endpoint").ToArray();
		}

		/// <summary>
		/// Flattens the binding elements of every binding kind under system.serviceModel/bindings
		/// into their names, in document order.
		/// </summary>
		private static string[] Bindings(string configFile)
		{
			return XDocument.Load(configFile).Root.Element("system.serviceModel").Element("bindings").Elements().Elements("binding").Select(b => b.Attribute("name").Value).ToArray();
		}
	}
}
