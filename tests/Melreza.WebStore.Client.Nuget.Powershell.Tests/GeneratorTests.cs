/*
 * Checks the exact source text that the two code generators produce from metadata objects, with no
 * server and no files. Each generator is used as a preprocessed text template: its inputs go into
 * Session under fixed keys, Initialize reads them, and TransformText returns the source. The
 * asserts match whole fragments, so CRLF line ends and tab indentation are part of what is
 * checked.
 */
using System.Collections.Generic;
using Melreza.WebStore.Client.Nuget.Powershell;
using Melreza.WebStore.Services.Contract.Data.Extension;
using Melreza.WebStore.Services.Contract.Data.Store;
using Xunit;

namespace Melreza.WebStore.Client.Nuget.Powershell.Tests
{
	public class GeneratorTests
	{
		[Fact]
		public void Constants_name_each_product_type_attribute_and_list_value()
		{
			// Two types: a variant type with a list attribute and a text attribute, and a simple
			// type with nothing but a code.
			var productTypes = new[]
				{
					new ProductType
						{
							// The hyphen must become an underscore in the class name, while the
							// Code constant keeps the original text.
							Code = "t-shirt",
							Name = "T-shirt",
							ProductKind = ProductKind.Variant,
							Option = ProductTypeOption.Shippable,
							ProductAttributes = new[]
								{
									new ProductAttribute
										{
											Code = "Size",
											Name = "Size",
											Order = 1,
											State = ProductAttributeState.Required | ProductAttributeState.Variant,
											ProductAttributeTypeCode = "List",
											Description = "Chest width\r\nin inches\nor centimetres",
											ProductListValues = new[] { new ProductListValue { Code = "S", Name = "Small" }, new ProductListValue { Code = "2XL" } }
										},
									new ProductAttribute { Code = "Fabric", Order = 2, State = ProductAttributeState.Required, ProductAttributeTypeCode = "Text", Description = "Cotton\r\nMachine washable" }
								}
						},
					new ProductType { Code = "e-book", ProductKind = ProductKind.Simple, Option = ProductTypeOption.Downloadable }
				};

			// The Session key must be "productTypes", and Initialize must run before
			// TransformText.
			var generator = new ConstantsGenerator { Session = new Dictionary<string, object> { { "productTypes", productTypes } } };
			generator.Initialize();
			string output = generator.TransformText();

			// The type's Name, not its code, is the summary text.
			Assert.Contains("/// T-shirt\r\n", output);
			// Kind and options are printed by their enum names.
			Assert.Contains("/// Product kind : Variant\r\n\t\t\t/// Product options : Shippable\r\n", output);
			Assert.Contains("public static class t_shirt\r\n\t\t\t{\r\n\t\t\t\tpublic const String Code = \"t-shirt\";", output);
			// In a Variant type, the attributes with the Variant state are the regular ones.
			int attributes = output.IndexOf("public static class Attributes");
			int size = output.IndexOf("public static class Size");
			int variants = output.IndexOf("public static class Variants");
			int fabric = output.IndexOf("public static class Fabric");
			// Size must lie between the Attributes and Variants class headers, and Fabric must
			// come after Variants.
			Assert.True(attributes < size && size < variants && variants < fabric);
			// The combined flags print as "Required, Variant", the enum's text for several flags.
			Assert.Contains("/// Product attribute states : Required, Variant\r\n", output);
			// A list value is documented by its Name.
			Assert.Contains("/// Small\r\n\t\t\t\t\t\t\t/// </summary>\r\n\t\t\t\t\t\t\tpublic const String S = \"S\";", output);
			// 2XL has no name, so its code becomes the doc text. Its constant gets a leading
			// underscore because an identifier can't begin with a digit.
			Assert.Contains("/// 2XL\r\n\t\t\t\t\t\t\t/// </summary>\r\n\t\t\t\t\t\t\tpublic const String _2XL = \"2XL\";", output);
			// Each line of a description, whatever its line breaks, stays in the doc comment.
			Assert.Contains("/// Description :\r\n\t\t\t\t\t/// Chest width\r\n\t\t\t\t\t/// in inches\r\n\t\t\t\t\t/// or centimetres\r\n\t\t\t\t\t/// </summary>", output);
			// The text attribute's description is indented one tab deeper than the list
			// attribute's.
			Assert.Contains("/// Description :\r\n\t\t\t\t\t\t/// Cotton\r\n\t\t\t\t\t\t/// Machine washable\r\n\t\t\t\t\t\t/// </summary>", output);
			// A type without a name is described by its code, and one without attributes has no
			// Attributes class.
			Assert.Contains("/// e-book\r\n", output);
			// e-book comes last, as in the input, and its class holds only Code, a blank line and
			// the closing braces.
			Assert.EndsWith("public static class e_book\r\n\t\t\t{\r\n\t\t\t\tpublic const String Code = \"e-book\";\r\n\r\n\t\t\t}\r\n\t\t}\r\n\t}\r\n}\r\n", output);
		}

		[Fact]
		public void WebStoreContext_exposes_each_service_client_and_hub()
		{
			// One platform service and one seller service, so the client properties for both kinds
			// of service are checked.
			var serviceMetadatas = new ExtensibilityServiceMetadata[]
				{
					new PlatformExtensibilityServiceMetadata { ExtensionCode = "Shop.Tax", Name = "Pricing" },
					new SellerExtensibilityServiceMetadata { ExtensionCode = "Acme.Shipping", Name = "Rates" }
				};
			// One hub with one method whose three arguments cover a loadable type, a type this
			// process can't load, and a generic type.
			var hubMetadatas = new[]
				{
					new ExtensibilityHubMetadata
						{
							Name = "Orders",
							Methods = new[]
								{
									new ExtensibilityHubMethodMetadata
										{
											Name = "OrderPlaced",
											Arguments = new[]
												{
													new ExtensibilityHubMethodArgumentMetadata { Name = "OrderId", FullTypeName = "System.Guid" },
													new ExtensibilityHubMethodArgumentMetadata { Name = "customer", FullTypeName = "Acme.Customer, Acme" },
													new ExtensibilityHubMethodArgumentMetadata { Name = "quantity", FullTypeName = "System.Nullable`1[[System.Int32, mscorlib]]" }
												}
										}
								}
						}
				};

			string output = Transform(serviceMetadatas, hubMetadatas);

			// When there are hubs, the output brings in the SignalR client namespace.
			Assert.Contains("using Microsoft.AspNet.SignalR.Client;", output);
			// The property is named after the service plus "Client". Its type is
			// Melreza.WebStore.Client, then the extension code with its dots made underscores,
			// then the service name.
			Assert.Contains("public Melreza.WebStore.Client.Shop_Tax.Pricing PricingClient\r\n", output);
			Assert.Contains("return this.GetClient<Melreza.WebStore.Client.Acme_Shipping.Rates>();", output);
			// The hub class is named after the hub plus "Hub".
			Assert.Contains("public class OrdersHub : ClientHubBase", output);
			// A type this process cannot load becomes dynamic, and a generic one is written as C#.
			Assert.Contains("public OrderPlacedEventArgs(System.Guid orderId,dynamic customer,System.Nullable<int> quantity)", output);
			// A parameter takes the argument name with its first letter lowered ("OrderId" becomes
			// "orderId"), while the property keeps "OrderId". Parameters are joined by "," with no
			// space.
			Assert.Contains("this.OrderId = orderId;", output);
			Assert.Contains("base.Proxy.On(\"OrderPlaced\", (System.Guid orderId,dynamic customer,System.Nullable<int> quantity) =>", output);
			// The hub's own name is passed to the base constructor.
			Assert.Contains(": base(connection, \"Orders\")", output);
			Assert.Contains("this.Orders = new OrdersHub(connection);", output);

			// An empty array, not null, is what stands for no hubs.
			string withoutHubs = Transform(serviceMetadatas, new ExtensibilityHubMetadata[0]);

			Assert.DoesNotContain("SignalR", withoutHubs);
			Assert.DoesNotContain("HubConnection", withoutHubs);
			// Without hubs only this marker appears, while the service client properties remain.
			Assert.Contains("// No hubs found", withoutHubs);
			Assert.Contains("public Melreza.WebStore.Client.Acme_Shipping.Rates RatesClient\r\n", withoutHubs);
		}

		/// <summary>
		/// Runs the context generator on the given metadata under the keys "serviceMetadatas" and
		/// "hubMetadatas" and returns its text.
		/// </summary>
		private static string Transform(ExtensibilityServiceMetadata[] serviceMetadatas, ExtensibilityHubMetadata[] hubMetadatas)
		{
			var generator = new WebStoreContextGenerator
				{
					Session = new Dictionary<string, object> { { "serviceMetadatas", serviceMetadatas }, { "hubMetadatas", hubMetadatas } }
				};
			generator.Initialize();
			return generator.TransformText();
		}
	}
}
