using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Melreza.WebStore.Client.Nuget.Powershell.Tests
{
	/// <summary>
	/// Runs the services stand-in (stubs/Melreza.WebStore.Server) under Mono on a loopback port.
	/// </summary>
	internal sealed class WebStoreServer : IDisposable
	{
		private readonly Process _process;

		private readonly List<string> _output = new List<string>();

		public WebStoreServer(string dataFile, string packagesFolder, Uri servicesPath = null)
		{
			ServicesPath = servicesPath ?? FreeServicesPath();
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Melreza.WebStore.Server.exe");
			_process = new Process
				{
					StartInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" \"{3}\"", exe, ServicesPath, dataFile, packagesFolder))
						{
							UseShellExecute = false,
							RedirectStandardOutput = true
						}
				};
			_process.OutputDataReceived += (sender, e) =>
				{
					lock (_output)
					{
						_output.Add(e.Data);
					}
				};
			_process.Start();
			_process.BeginOutputReadLine();
			WaitFor("listening on");
		}

		public Uri ServicesPath { get; private set; }

		/// <summary>
		/// A services path on a loopback port that nothing listens on.
		/// </summary>
		public static Uri FreeServicesPath()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return new Uri(string.Format("http://127.0.0.1:{0}/services/", port));
		}

		/// <summary>
		/// The first line the server printed that holds the text, waiting up to 30 seconds.
		/// </summary>
		public string WaitFor(string text)
		{
			for (int i = 0; i < 300; i++)
			{
				lock (_output)
				{
					string line = _output.FirstOrDefault(l => l != null && l.Contains(text));
					if (line != null)
					{
						return line;
					}
				}
				Thread.Sleep(100);
			}

			throw new TimeoutException(string.Format("The server printed no '{0}'", text));
		}

		public void Dispose()
		{
			if (!_process.HasExited)
			{
				_process.Kill();
			}
			_process.WaitForExit();
			_process.Dispose();
		}
	}
}
