/*
 * Builds the default HTTP bindings through the base factory, then applies the constructor's
 * timeout to each one's open, close, send and receive limits. Basic, WS and web HTTP bindings are
 * all handled the same way, so with a two-minute timeout any of them fails a call that takes
 * longer than two minutes.
 */
using System;
using System.ServiceModel;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
	internal class ServiceBindingFactory
		: DefaultBindingFactory
	{
		/// <summary>
		/// Shared by all three overrides; set once at construction.
		/// </summary>
		private TimeSpan _timeout;

		public ServiceBindingFactory(TimeSpan timeout)
		{
		    _timeout = timeout;
		}

		public override BasicHttpBinding CreateDefaultBasicHttpBinding()
		{
			var binding = base.CreateDefaultBasicHttpBinding();

		    binding.CloseTimeout = _timeout;
		    binding.OpenTimeout = _timeout;
		    binding.SendTimeout = _timeout;
		    binding.ReceiveTimeout = _timeout;

		    return binding;
		}

		public override WSHttpBinding CreateDefaultWSHttpBinding()
		{
            var binding = base.CreateDefaultWSHttpBinding();

            binding.CloseTimeout = _timeout;
            binding.OpenTimeout = _timeout;
            binding.SendTimeout = _timeout;
            binding.ReceiveTimeout = _timeout;

            return binding;
        }

	    public override WebHttpBinding CreateDefaultWebHttpBinding()
	    {
	        var binding = base.CreateDefaultWebHttpBinding();

            binding.CloseTimeout = _timeout;
            binding.OpenTimeout = _timeout;
            binding.SendTimeout = _timeout;
            binding.ReceiveTimeout = _timeout;

            return binding;
	    }
	}
}
