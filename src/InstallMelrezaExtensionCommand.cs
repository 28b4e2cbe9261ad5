/*
 * Installs an extension package for the seller that owns the configured store, and does so as soon
 * as the command object is constructed. Inputs arrive through AppDomain data slots rather than
 * parameters. Failures are logged through the shared Logger and then rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Melreza.WebStore.Client;
using Melreza.WebStore.Services.Contract.Data.Administration;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
	public class InstallMelrezaExtensionCommand : CommandBase
	{
		public string ExtensionPackagePath
		{
			get
			{
				// Empty values are reported as null, so Install's single check covers both.
				string path = AppDomain.CurrentDomain.GetData("extensionPackagePath") as string;
				if (string.IsNullOrEmpty(path))
				{
					return null;
				}

				return path;
			}
		}

		public bool Activate
		{
			get
			{
				string activate = AppDomain.CurrentDomain.GetData("activate") as string;
				bool result;

				// Parsing ignores case; a missing or unparsable value leaves false, so packages
				// are installed without activation by default.
				bool.TryParse(activate, out result);

				return result;
			}
		}

		public InstallMelrezaExtensionCommand()
		{
			try
			{
				Install();
			}
			catch (Exception ex)
			{
				Logger.Instance.WriteError(ex, ex.ToString());

				throw;
			}
		}

		public void Install()
		{
			// A missing path or file is logged as an error, and the install returns without
			// throwing.
			if (string.IsNullOrEmpty(ExtensionPackagePath) || !File.Exists(ExtensionPackagePath))
			{
				string msg = "ExtensionPackagePath can't be found";

				Logger.Instance.WriteError(new FileNotFoundException(msg, ExtensionPackagePath), string.Format("{0}\r\nExtensionPackagePath : '{1}'", msg, ExtensionPackagePath));

				return;
			}

			using (var context = new WebStoreContext(new WebStoreContextSettings(ServicesPath)))
			{
				Logger.Instance.WriteVerbose(string.Format("Looking for active seller having an active store with Id '{0}'", StoreId));

				Seller[] sellers = context.AdministrationClient.GetSellers();

				// The first seller owning any store with StoreId is taken.
				Seller seller = sellers
					.FirstOrDefault(s => s.Stores.Any(store => store.StoreId == StoreId));

				if (seller == null)
				{
					Logger.Instance.WriteError(new ArgumentException("Store not found", "storeId"), string.Format("Can't find active store with ID '{0}'", StoreId));

					return;
				}

				Logger.Instance.WriteVerbose(string.Format("Seller '{0}' found", seller.Code));
				Logger.Instance.WriteVerbose(string.Format("Installing {2}'{0}' to '{1}'", ExtensionPackagePath, ServicesPath, Activate ? "(and activating) " : string.Empty));

				var activationContext = new SellerExtensionActivationContext()
							  {
								  SellerId = seller.SellerId
							  };

				byte[] content = File.ReadAllBytes(ExtensionPackagePath);

				// The whole package is sent as bytes for the seller found above.
				context.AdministrationClient.InstallPackage(activationContext, content, Activate);
			}
		}
	}
}
