// Stand-in for the Web Store's service contracts: only the operations the helper assembly calls.
// The services stand-in (stubs/Melreza.WebStore.Server) implements them.
using System;
using System.ServiceModel;
using Melreza.WebStore.Services.Contract.Data.Administration;
using Melreza.WebStore.Services.Contract.Data.Extension;
using Melreza.WebStore.Services.Contract.Data.Store;

namespace Melreza.WebStore.Client
{
	[ServiceContract]
	public interface IAdministrationServiceClient
	{
		[OperationContract]
		Seller[] GetSellers();

		[OperationContract]
		void InstallPackage(SellerExtensionActivationContext context, byte[] content, bool activate);

		[OperationContract]
		ProductType[] GetProductTypes(Guid storeId);
	}

	[ServiceContract]
	public interface IHeartBeatServiceClient
	{
		[OperationContract]
		ApplicationTierInformation GetInformation();
	}

	[ServiceContract]
	public interface IExtensibilityServiceClient
	{
		/// <summary>
		/// The platform's extension services and those of the seller that owns the store.
		/// </summary>
		[OperationContract]
		ExtensibilityServiceMetadata[] GetServices(Guid storeId);

		[OperationContract]
		ExtensibilityHubMetadata[] GetHubs(Guid storeId);
	}
}
