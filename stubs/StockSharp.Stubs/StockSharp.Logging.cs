// Stand-in for StockSharp.Logging (vendor library, not available): log sources with parents, a log manager and a file listener.
using System.Collections.ObjectModel;

using Ecng.Common;
using Ecng.Serialization;

namespace StockSharp.Logging;

public enum LogLevels { Inherit, Verbose, Debug, Info, Warning, Error }

public enum SeparateByDateModes { None, SubDirectories }

public interface ILogSource
{
	Guid Id { get; }
	string Name { get; set; }
	ILogSource Parent { get; set; }
	LogLevels LogLevel { get; set; }
	DateTimeOffset CurrentTime { get; }
	bool IsRoot { get; }
	event Action<ILogSource> ParentRemoved;
	event Action<LogMessage> Log;
}

public interface ILogReceiver : ILogSource
{
	void AddLog(LogMessage message);
}

public interface ILogListener : IPersistable, IDisposable
{
	void WriteMessages(IEnumerable<LogMessage> messages);
}

public class LogMessage(ILogSource source, DateTimeOffset time, LogLevels level, string message)
{
	public ILogSource Source { get; } = source;
	public DateTimeOffset Time { get; } = time;
	public LogLevels Level { get; } = level;
	public string Message { get; } = message;
}

public abstract class BaseLogReceiver : ILogReceiver
{
	private ILogSource _parent;

	protected BaseLogReceiver() => Name = GetType().Name;

	public Guid Id { get; } = Guid.NewGuid();
	public string Name { get; set; }
	public LogLevels LogLevel { get; set; }
	public DateTimeOffset CurrentTime => DateTimeOffset.Now;
	public bool IsRoot => _parent == null;

	public ILogSource Parent
	{
		get => _parent;
		set
		{
			var old = _parent;
			_parent = value;

			if (old != null && value == null)
				ParentRemoved?.Invoke(this);
		}
	}

	public event Action<ILogSource> ParentRemoved;
	public event Action<LogMessage> Log;

	private static LogLevels EffectiveLevel(ILogSource source)
	{
		for (; source != null; source = source.Parent)
		{
			if (source.LogLevel != LogLevels.Inherit)
				return source.LogLevel;
		}

		return LogLevels.Info;
	}

	public virtual void AddLog(LogMessage message)
	{
		if (message.Level < EffectiveLevel(message.Source ?? this))
			return;

		Log?.Invoke(message);
		(Parent as ILogReceiver)?.AddLog(message);
	}
}

public class Logger : BaseLogReceiver
{
	public Logger()
	{
	}

	public Logger(string name) => Name = name;
}

public class LogManager
{
	private sealed class SourceCollection(LogManager manager) : Collection<ILogSource>
	{
		// a source added again (a page built anew adds the same one) is written once
		protected override void InsertItem(int index, ILogSource item)
		{
			if (Contains(item))
				return;

			item.Log += manager.Write;
			base.InsertItem(index, item);
		}
	}

	private static LogManager _instance;

	public static LogManager Instance => _instance;

	// asyncMode is accepted for the callers' sake; messages are always written synchronously
	public LogManager(bool asyncMode = true)
	{
		Interlocked.CompareExchange(ref _instance, this, null);
		Sources = new SourceCollection(this);
		Application.Log += Write;
	}

	public ILogReceiver Application { get; } = new Logger("Application");
	public ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
	public ICollection<ILogSource> Sources { get; }

	private void Write(LogMessage message)
	{
		lock (this)
		{
			foreach (var listener in Listeners)
			{
				try
				{
					listener.WriteMessages([message]);
				}
				catch (Exception)
				{
					// a failing listener must not break the code that logs
				}
			}
		}
	}
}

public static class LoggingHelper
{
	private static void Add(ILogReceiver receiver, LogLevels level, string message, object[] args)
		=> receiver.AddLog(new LogMessage(receiver, receiver.CurrentTime, level, args.Length > 0 ? message.Put(args) : message));

	public static void AddDebugLog(this ILogReceiver receiver, string message, params object[] args) => Add(receiver, LogLevels.Debug, message, args);
	public static void AddInfoLog(this ILogReceiver receiver, string message, params object[] args) => Add(receiver, LogLevels.Info, message, args);
	public static void AddWarningLog(this ILogReceiver receiver, string message, params object[] args) => Add(receiver, LogLevels.Warning, message, args);
	public static void AddErrorLog(this ILogReceiver receiver, string message, params object[] args) => Add(receiver, LogLevels.Error, message, args);
	public static void AddErrorLog(this ILogReceiver receiver, Exception exception) => Add(receiver, LogLevels.Error, exception.ToString(), []);
}

public class FileLogListener(string fileName) : ILogListener
{
	private bool _started;

	public SeparateByDateModes SeparateByDates { get; set; }
	public bool Append { get; set; }

	public void WriteMessages(IEnumerable<LogMessage> messages)
	{
		foreach (var day in messages.GroupBy(m => m.Time.LocalDateTime.Date))
		{
			var path = SeparateByDates == SeparateByDateModes.SubDirectories
				? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fileName)), day.Key.ToString("yyyy_MM_dd"), Path.GetFileName(fileName))
				: fileName;

			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));

			if (!_started && !Append)
				File.Delete(path);

			_started = true;
			File.AppendAllLines(path, day.Select(m => $"{m.Time.LocalDateTime:yyyy-MM-dd HH:mm:ss.fff} {m.Level} {m.Source?.Name} {m.Message}"));
		}
	}

	/// <summary>
	/// Only SeparateByDates and Append are read and written here, while the StockSharp listener
	/// also keeps its file name and its other options in settings.
	/// </summary>
	public void Load(SettingsStorage storage)
	{
		SeparateByDates = storage.GetValue(nameof(SeparateByDates), SeparateByDates);
		Append = storage.GetValue(nameof(Append), Append);
	}

	public void Save(SettingsStorage storage) => storage.SetValue(nameof(SeparateByDates), SeparateByDates).SetValue(nameof(Append), Append);

	// files are opened for each write: nothing is held open
	public void Dispose()
	{
	}
}
