// Stand-in for the Web Store client library's dependency resolver: only the members the helper
// assembly calls.
using System;
using System.Collections.Generic;

namespace Melreza.WebStore.Client
{
	public interface IDependencyResolver
	{
		IDependencyResolver CreateChildResolver();

		void RegisterFactory<T>(Func<IDependencyResolver, T> factory);

		T Resolve<T>();
	}

	/// <summary>
	/// A child resolver falls back to its parent for what it has no factory of. A factory always
	/// resolves its own needs through the resolver that was asked, so a child's registrations are
	/// used by the parent's factories.
	/// </summary>
	public class DependencyResolver : IDependencyResolver
	{
		private static readonly DependencyResolver _instance = CreateRoot();

		private readonly DependencyResolver _parent;

		private readonly Dictionary<Type, Func<IDependencyResolver, object>> _factories = new Dictionary<Type, Func<IDependencyResolver, object>>();

		private DependencyResolver(DependencyResolver parent)
		{
			_parent = parent;
		}

		public static IDependencyResolver Instance
		{
			get { return _instance; }
		}

		public IDependencyResolver CreateChildResolver()
		{
			return new DependencyResolver(this);
		}

		public void RegisterFactory<T>(Func<IDependencyResolver, T> factory)
		{
			lock (_factories)
			{
				_factories[typeof(T)] = c => factory(c);
			}
		}

		public T Resolve<T>()
		{
			return (T)Resolve(typeof(T), this);
		}

		private object Resolve(Type type, IDependencyResolver asked)
		{
			Func<IDependencyResolver, object> factory;
			lock (_factories)
			{
				_factories.TryGetValue(type, out factory);
			}

			if (factory != null)
			{
				return factory(asked);
			}

			if (_parent != null)
			{
				return _parent.Resolve(type, asked);
			}

			throw new InvalidOperationException(string.Format("No factory is registered for '{0}'", type));
		}

		private static DependencyResolver CreateRoot()
		{
			var root = new DependencyResolver(null);
			root.RegisterFactory<IBindingFactory>(c => new DefaultBindingFactory());
			root.RegisterFactory<IServiceUriResolver>(c => new ServiceUriResolver());
			root.RegisterFactory<IServiceClientFactory>(c => new ServiceClientFactory(c.Resolve<IBindingFactory>(), c.Resolve<IServiceUriResolver>()));
			return root;
		}
	}
}
