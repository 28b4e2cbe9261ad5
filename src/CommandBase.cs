using System;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
	/// <summary>
	/// Base of the commands that talk to the Web Store services. The services path and the store
	/// id come from AppDomain data slots, as strings.
	/// </summary>
	public abstract class CommandBase
	{
		public Uri ServicesPath
		{
			get
			{
				// A missing or malformed value throws, and the command logs that as its failure.
				return new Uri((string) AppDomain.CurrentDomain.GetData("servicesPath"));
			}
		}

		public Guid StoreId
		{
			get
			{
				return new Guid((string) AppDomain.CurrentDomain.GetData("storeId"));
			}
		}
	}
}
