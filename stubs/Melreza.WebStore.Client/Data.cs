// Stand-in for the Web Store's data contracts: only the members the helper assembly reads.
using System;
using System.Runtime.Serialization;

namespace Melreza.WebStore.Services.Contract.Data.Administration
{
	[DataContract]
	public class Seller
	{
		[DataMember]
		public Guid SellerId { get; set; }

		[DataMember]
		public string Code { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public Store[] Stores { get; set; }
	}

	[DataContract]
	public class Store
	{
		[DataMember]
		public Guid StoreId { get; set; }

		[DataMember]
		public string Name { get; set; }
	}

	[DataContract]
	public class SellerExtensionActivationContext
	{
		[DataMember]
		public Guid SellerId { get; set; }
	}

	[DataContract]
	public class ApplicationTierInformation
	{
		[DataMember]
		public string MelrezaRuntimeVersion { get; set; }
	}
}

namespace Melreza.WebStore.Services.Contract.Data.Extension
{
	[DataContract]
	[KnownType(typeof(PlatformExtensibilityServiceMetadata))]
	[KnownType(typeof(SellerExtensibilityServiceMetadata))]
	public abstract class ExtensibilityServiceMetadata
	{
		[DataMember]
		public string ExtensionCode { get; set; }

		[DataMember]
		public string Name { get; set; }
	}

	/// <summary>
	/// A service of the platform, under {servicesPath}extensions/.
	/// </summary>
	[DataContract]
	public class PlatformExtensibilityServiceMetadata : ExtensibilityServiceMetadata
	{
	}

	/// <summary>
	/// A service of a seller, under {servicesPath}store/{storeId}/extensions/.
	/// </summary>
	[DataContract]
	public class SellerExtensibilityServiceMetadata : ExtensibilityServiceMetadata
	{
	}

	[DataContract]
	public class ExtensibilityHubMetadata
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public ExtensibilityHubMethodMetadata[] Methods { get; set; }
	}

	[DataContract]
	public class ExtensibilityHubMethodMetadata
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public ExtensibilityHubMethodArgumentMetadata[] Arguments { get; set; }
	}

	[DataContract]
	public class ExtensibilityHubMethodArgumentMetadata
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string FullTypeName { get; set; }
	}
}

namespace Melreza.WebStore.Services.Contract.Data.Store
{
	public enum ProductKind
	{
		Simple,
		Variant
	}

	[Flags]
	public enum ProductTypeOption
	{
		Shippable = 1,
		Downloadable = 2
	}

	[Flags]
	public enum ProductAttributeState
	{
		Required = 1,
		Variant = 2
	}

	[DataContract]
	public class ProductType
	{
		[DataMember]
		public string Code { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public ProductKind ProductKind { get; set; }

		[DataMember]
		public ProductTypeOption Option { get; set; }

		[DataMember]
		public ProductAttribute[] ProductAttributes { get; set; }
	}

	[DataContract]
	public class ProductAttribute
	{
		[DataMember]
		public string Code { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public int Order { get; set; }

		[DataMember]
		public ProductAttributeState State { get; set; }

		[DataMember]
		public string ProductAttributeTypeCode { get; set; }

		[DataMember]
		public ProductListValue[] ProductListValues { get; set; }
	}

	[DataContract]
	public class ProductListValue
	{
		[DataMember]
		public string Code { get; set; }

		[DataMember]
		public string Name { get; set; }
	}
}
