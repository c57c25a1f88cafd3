// Stand-in for CorePCL, the QI client platform layer (the maker's; no package can be had): the
// service registry, the storage and system-info contracts that the platform implements, and the log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace CorePCL
{
	/// <summary>File storage that the platform hands to the QI library (form cache, attachments).</summary>
	public interface IIsolatedStorage
	{
		Task<Stream> Create(string file);
		Task<bool> Delete(string file);
		Task<bool> Exists(string file);
		Task<string[]> GetNames(string folder);
		Task<Stream> OpenRead(string file);
		Task<Stream> OpenWrite(string file);
	}

	/// <summary>Facts about the platform the QI library runs on; registered by the platform.</summary>
	public interface ISystemInfoService
	{
	}

	/// <summary>One instance per service type, registered by the platform and resolved by the library.</summary>
	public class ServiceLocator
	{
		public static ServiceLocator Instance { get; } = new ServiceLocator();
		private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

		public void Register<T>(T service)
		{
			lock (_services)
				_services[typeof(T)] = service;
		}

		public T Resolve<T>()
		{
			lock (_services)
				return _services.TryGetValue(typeof(T), out var service) ? (T)service : default(T);
		}
	}

	public interface ILogger
	{
		void WriteLine(string message, string category);
	}

	/// <summary>Writes the library's log to System.Diagnostics.Debug.</summary>
	public class SystemDiagnosticsDebugLogger : ILogger
	{
		public void WriteLine(string message, string category) => Debug.WriteLine(message, category);
	}

	public class Log
	{
		public static Log Instance { get; } = new Log();
		private ILogger _logger;

		public void Init(ILogger logger) => _logger = logger;

		public static void WriteLine(string message, string category = null) => Instance._logger?.WriteLine(message, category);
	}
}
