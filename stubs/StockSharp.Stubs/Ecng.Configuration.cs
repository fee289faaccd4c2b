// Stand-in for Ecng.Configuration (vendor library, not available): only the service registry the installer calls.
namespace Ecng.Configuration;

public static class ConfigManager
{
	private static readonly Dictionary<Type, object> _services = [];

	public static void RegisterService<T>(T service)
	{
		lock (_services)
			_services[typeof(T)] = service;
	}

	public static T TryGetService<T>()
	{
		lock (_services)
			return _services.TryGetValue(typeof(T), out var s) ? (T)s : default;
	}

	public static T GetService<T>()
	{
		lock (_services)
			return _services.TryGetValue(typeof(T), out var s) ? (T)s : throw new InvalidOperationException($"Service {typeof(T).Name} is not registered.");
	}
}
