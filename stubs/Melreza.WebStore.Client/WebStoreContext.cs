// Stand-in for the Web Store client library's context: only the members the helper assembly
// calls.
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Melreza.WebStore.Client
{
	public class WebStoreContextSettings
	{
		public WebStoreContextSettings(Uri servicesPath)
		{
			ServicesPath = servicesPath;
		}

		public Uri ServicesPath { get; private set; }
	}

	/// <summary>
	/// Creates each service client on first use and closes them all on Dispose.
	/// </summary>
	public class WebStoreContext : IDisposable
	{
		private readonly WebStoreContextSettings _settings;

		private readonly IServiceClientFactory _serviceClientFactory;

		private readonly Dictionary<Type, object> _clients = new Dictionary<Type, object>();

		public WebStoreContext(WebStoreContextSettings settings)
			: this(settings, DependencyResolver.Instance.Resolve<IServiceClientFactory>())
		{
		}

		public WebStoreContext(WebStoreContextSettings settings, IServiceClientFactory serviceClientFactory)
		{
			_settings = settings;
			_serviceClientFactory = serviceClientFactory;
		}

		public IAdministrationServiceClient AdministrationClient
		{
			get { return GetClient<IAdministrationServiceClient>(); }
		}

		public IHeartBeatServiceClient HeartBeatClient
		{
			get { return GetClient<IHeartBeatServiceClient>(); }
		}

		public IExtensibilityServiceClient ExtensibilityClient
		{
			get { return GetClient<IExtensibilityServiceClient>(); }
		}

		protected T GetClient<T>()
		{
			object client;
			if (!_clients.TryGetValue(typeof(T), out client))
			{
				client = _serviceClientFactory.CreateClient<T>(_settings);
				_clients.Add(typeof(T), client);
			}

			return (T)client;
		}

		public void Dispose()
		{
			foreach (var communicationObject in _clients.Values)
			{
				var channel = communicationObject as ICommunicationObject;
				if (channel == null)
				{
					continue;
				}

				try
				{
					if (channel.State == CommunicationState.Faulted)
					{
						channel.Abort();
					}
					else
					{
						channel.Close();
					}
				}
				catch (Exception)
				{
					channel.Abort();
				}
			}

			_clients.Clear();
		}
	}
}
