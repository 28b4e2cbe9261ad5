// Stand-in for the Web Store services: a WCF ServiceHost answering the Administration, HeartBeat
// and Extensibility contracts from an XML data file, and serving a WSDL for each extension service
// it lists (GET {address}.svc?singleWsdl, which Mono's WCF does not serve by itself).
//   mono Melreza.WebStore.Server.exe <servicesPath> <data file> [<packages folder>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Melreza.WebStore.Client;
using Melreza.WebStore.Services.Contract.Data.Administration;
using Melreza.WebStore.Services.Contract.Data.Extension;
using Melreza.WebStore.Services.Contract.Data.Store;

namespace Melreza.WebStore.Server
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("Usage: Melreza.WebStore.Server.exe <servicesPath> <data file> [<packages folder>]");
				return 2;
			}

			var servicesPath = new Uri(args[0]);
			var service = new WebStoreService(XDocument.Load(args[1]).Root, args.Length > 2 ? args[2] : "packages");

			var host = new ServiceHost(service, servicesPath);
			var bindingFactory = new DefaultBindingFactory();
			host.AddServiceEndpoint(typeof(IAdministrationServiceClient), bindingFactory.CreateDefaultBasicHttpBinding(), "Administration");
			host.AddServiceEndpoint(typeof(IHeartBeatServiceClient), bindingFactory.CreateDefaultBasicHttpBinding(), "HeartBeat");
			host.AddServiceEndpoint(typeof(IExtensibilityServiceClient), bindingFactory.CreateDefaultBasicHttpBinding(), "Extensibility");
			host.Open();

			var listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://*:{0}{1}extensions/", servicesPath.Port, servicesPath.AbsolutePath));
			listener.Prefixes.Add(string.Format("http://*:{0}{1}store/", servicesPath.Port, servicesPath.AbsolutePath));
			listener.Start();

			Console.WriteLine("Web Store services listening on {0}", servicesPath);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					string wsdl = service.GetWsdl(servicesPath, context.Request.Url);
					context.Response.StatusCode = wsdl != null ? 200 : 404;
					context.Response.ContentType = "text/xml; charset=utf-8";
					byte[] body = Encoding.UTF8.GetBytes(wsdl ?? string.Empty);
					context.Response.OutputStream.Write(body, 0, body.Length);
				}
				finally
				{
					context.Response.Close();
				}
			}
		}
	}

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
	public class WebStoreService : IAdministrationServiceClient, IHeartBeatServiceClient, IExtensibilityServiceClient
	{
		private readonly XElement _data;

		private readonly string _packagesFolder;

		public WebStoreService(XElement data, string packagesFolder)
		{
			_data = data;
			_packagesFolder = packagesFolder;
		}

		public Seller[] GetSellers()
		{
			return _data.Elements("seller").Select(s => new Seller
				{
					SellerId = (Guid)s.Attribute("id"),
					Code = (string)s.Attribute("code"),
					Name = (string)s.Attribute("name"),
					Stores = s.Elements("store").Select(st => new Store { StoreId = (Guid)st.Attribute("id"), Name = (string)st.Attribute("name") }).ToArray()
				}).ToArray();
		}

		public void InstallPackage(SellerExtensionActivationContext context, byte[] content, bool activate)
		{
			XElement seller = _data.Elements("seller").FirstOrDefault(s => (Guid)s.Attribute("id") == context.SellerId);
			if (seller == null)
			{
				throw new FaultException(string.Format("No seller with id '{0}'", context.SellerId));
			}

			string folder = Path.Combine(_packagesFolder, (string)seller.Attribute("code"));
			Directory.CreateDirectory(folder);
			string path = Path.Combine(folder, Guid.NewGuid() + ".package");
			File.WriteAllBytes(path, content);

			Console.WriteLine("Installed a package of {0} bytes for seller '{1}' into '{2}', activated: {3}", content.Length, seller.Attribute("code").Value, Path.GetFullPath(path), activate);
		}

		public ProductType[] GetProductTypes(Guid storeId)
		{
			return StoreElement(storeId).Elements("productType").Select(p => new ProductType
				{
					Code = (string)p.Attribute("code"),
					Name = (string)p.Attribute("name"),
					ProductKind = (ProductKind)Enum.Parse(typeof(ProductKind), (string)p.Attribute("kind") ?? "Simple"),
					Option = (ProductTypeOption)Enum.Parse(typeof(ProductTypeOption), (string)p.Attribute("option") ?? "0"),
					ProductAttributes = p.Elements("attribute").Select(a => new ProductAttribute
						{
							Code = (string)a.Attribute("code"),
							Name = (string)a.Attribute("name"),
							Description = (string)a.Attribute("description"),
							Order = (int?)a.Attribute("order") ?? 0,
							State = (ProductAttributeState)Enum.Parse(typeof(ProductAttributeState), (string)a.Attribute("state") ?? "0"),
							ProductAttributeTypeCode = (string)a.Attribute("typeCode"),
							ProductListValues = a.Elements("value").Select(v => new ProductListValue { Code = (string)v.Attribute("code"), Name = (string)v.Attribute("name") }).ToArray()
						}).ToArray()
				}).ToArray();
		}

		public ApplicationTierInformation GetInformation()
		{
			return new ApplicationTierInformation { MelrezaRuntimeVersion = (string)_data.Attribute("runtimeVersion") };
		}

		public ExtensibilityServiceMetadata[] GetServices(Guid storeId)
		{
			return _data.Elements("service").Select(s => (ExtensibilityServiceMetadata)new PlatformExtensibilityServiceMetadata { ExtensionCode = (string)s.Attribute("extension"), Name = (string)s.Attribute("name") })
				.Concat(StoreElement(storeId).Parent.Elements("service").Select(s => new SellerExtensibilityServiceMetadata { ExtensionCode = (string)s.Attribute("extension"), Name = (string)s.Attribute("name") }))
				.ToArray();
		}

		/// <summary>
		/// The platform's hubs and those of the seller that owns the store.
		/// </summary>
		public ExtensibilityHubMetadata[] GetHubs(Guid storeId)
		{
			return _data.Elements("hub").Concat(StoreElement(storeId).Parent.Elements("hub")).Select(h => new ExtensibilityHubMetadata
				{
					Name = (string)h.Attribute("name"),
					Methods = h.Elements("method").Select(m => new ExtensibilityHubMethodMetadata
						{
							Name = (string)m.Attribute("name"),
							Arguments = m.Elements("argument").Select(a => new ExtensibilityHubMethodArgumentMetadata { Name = (string)a.Attribute("name"), FullTypeName = (string)a.Attribute("type") }).ToArray()
						}).ToArray()
				}).ToArray();
		}

		/// <summary>
		/// The WSDL of the extension service at {servicesPath}extensions/{code}/{name}.svc (a
		/// platform service) or {servicesPath}store/{storeId}/extensions/{code}/{name}.svc (a
		/// service of the seller owning the store); null for any other address.
		/// </summary>
		public string GetWsdl(Uri servicesPath, Uri url)
		{
			string[] segments = servicesPath.MakeRelativeUri(new Uri(url.GetLeftPart(UriPartial.Path))).OriginalString.Split('/');
			IEnumerable<XElement> owners = new[] { _data };
			Guid storeId;
			if (segments.Length == 5 && segments[0] == "store" && Guid.TryParse(segments[1], out storeId))
			{
				owners = _data.Elements("seller").Where(s => s.Elements("store").Any(st => (Guid)st.Attribute("id") == storeId));
				segments = segments.Skip(2).ToArray();
			}
			if (segments.Length != 3 || segments[0] != "extensions" || !segments[2].EndsWith(".svc") || url.Query != "?singleWsdl")
			{
				return null;
			}

			string name = segments[2].Substring(0, segments[2].Length - ".svc".Length);
			if (!owners.Elements("service").Any(s => (string)s.Attribute("extension") == segments[1] && (string)s.Attribute("name") == name))
			{
				return null;
			}

			XNamespace wsdl = "http://schemas.xmlsoap.org/wsdl/";
			XNamespace soap = "http://schemas.xmlsoap.org/wsdl/soap/";
			XNamespace tns = "urn:melreza:extensions:" + segments[1];
			string bindingName = "BasicHttpBinding_" + name;
			return new XDocument(new XElement(wsdl + "definitions",
				new XAttribute("name", name),
				new XAttribute("targetNamespace", tns.NamespaceName),
				new XAttribute(XNamespace.Xmlns + "wsdl", wsdl.NamespaceName),
				new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
				new XAttribute(XNamespace.Xmlns + "tns", tns.NamespaceName),
				new XElement(wsdl + "portType", new XAttribute("name", name)),
				new XElement(wsdl + "binding", new XAttribute("name", bindingName), new XAttribute("type", "tns:" + name),
					new XElement(soap + "binding", new XAttribute("transport", "http://schemas.xmlsoap.org/soap/http"))),
				new XElement(wsdl + "service", new XAttribute("name", name),
					new XElement(wsdl + "port", new XAttribute("name", bindingName), new XAttribute("binding", "tns:" + bindingName),
						new XElement(soap + "address", new XAttribute("location", url.GetLeftPart(UriPartial.Path))))))).ToString();
		}

		private XElement StoreElement(Guid storeId)
		{
			XElement store = _data.Elements("seller").Elements("store").FirstOrDefault(s => (Guid)s.Attribute("id") == storeId);
			if (store == null)
			{
				throw new FaultException(string.Format("No store with id '{0}'", storeId));
			}

			return store;
		}
	}
}
