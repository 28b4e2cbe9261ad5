// Stand-in for the Web Store client library's WCF plumbing: only the members the helper assembly
// calls. Clients are real WCF channels.
using System;
using System.ServiceModel;
using System.Xml;

namespace Melreza.WebStore.Client
{
	public interface IBindingFactory
	{
		BasicHttpBinding CreateDefaultBasicHttpBinding();

		WSHttpBinding CreateDefaultWSHttpBinding();

		WebHttpBinding CreateDefaultWebHttpBinding();
	}

	/// <summary>
	/// Quotas are raised to their maximum so that a whole extension package fits in one message.
	/// </summary>
	public class DefaultBindingFactory : IBindingFactory
	{
		public virtual BasicHttpBinding CreateDefaultBasicHttpBinding()
		{
			return new BasicHttpBinding
				{
					MaxReceivedMessageSize = int.MaxValue,
					MaxBufferSize = int.MaxValue,
					ReaderQuotas = XmlDictionaryReaderQuotas.Max
				};
		}

		public virtual WSHttpBinding CreateDefaultWSHttpBinding()
		{
			return new WSHttpBinding
				{
					MaxReceivedMessageSize = int.MaxValue,
					ReaderQuotas = XmlDictionaryReaderQuotas.Max
				};
		}

		public virtual WebHttpBinding CreateDefaultWebHttpBinding()
		{
			return new WebHttpBinding
				{
					MaxReceivedMessageSize = int.MaxValue,
					MaxBufferSize = int.MaxValue,
					ReaderQuotas = XmlDictionaryReaderQuotas.Max
				};
		}
	}

	public interface IServiceUriResolver
	{
		Uri ResolveServiceUri<T>(WebStoreContextSettings settings);
	}

	/// <summary>
	/// A service lives under the services path by its contract's name without the leading "I" and
	/// the trailing "ServiceClient": IHeartBeatServiceClient is at {servicesPath}HeartBeat.
	/// </summary>
	public class ServiceUriResolver : IServiceUriResolver
	{
		public Uri ResolveServiceUri<T>(WebStoreContextSettings settings)
		{
			string name = typeof(T).Name;
			if (name.StartsWith("I"))
			{
				name = name.Substring(1);
			}
			if (name.EndsWith("ServiceClient"))
			{
				name = name.Substring(0, name.Length - "ServiceClient".Length);
			}

			return new Uri(settings.ServicesPath, name);
		}
	}

	public interface IServiceClientFactory
	{
		T CreateClient<T>(WebStoreContextSettings settings);
	}

	public class ServiceClientFactory : IServiceClientFactory
	{
		private readonly IBindingFactory _bindingFactory;

		private readonly IServiceUriResolver _serviceUriResolver;

		public ServiceClientFactory(IBindingFactory bindingFactory, IServiceUriResolver serviceUriResolver)
		{
			_bindingFactory = bindingFactory;
			_serviceUriResolver = serviceUriResolver;
		}

		public T CreateClient<T>(WebStoreContextSettings settings)
		{
			var factory = new ChannelFactory<T>(
				_bindingFactory.CreateDefaultBasicHttpBinding(),
				new EndpointAddress(_serviceUriResolver.ResolveServiceUri<T>(settings)));

			return factory.CreateChannel();
		}
	}
}
