// Stand-in for Ecng.Common (vendor library, not available): only the members the installer calls.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace Ecng.Common;

public static class StringHelper
{
	public static bool IsEmpty(this string str) => string.IsNullOrEmpty(str);
	public static string IsEmpty(this string str, string defaultValue) => str.IsEmpty() ? defaultValue : str;
	public static bool IsEmptyOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);
	public static bool CompareIgnoreCase(this string first, string second) => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
	public static bool ContainsIgnoreCase(this string str, string part) => str.Contains(part, StringComparison.OrdinalIgnoreCase);
	public static int IndexOfIgnoreCase(this string str, string part) => str.IndexOf(part, StringComparison.OrdinalIgnoreCase);
	public static string Join(this IEnumerable<string> parts, string separator) => string.Join(separator, parts);
	public static string Put(this string format, params object[] args) => string.Format(format, args);
	public static string Truncate(this string str, int maxLength) => str.Length <= maxLength ? str : str[..maxLength];
}

public static class Converter
{
	public static T To<T>(this object value)
	{
		if (value is null)
			return default;

		if (value is T t)
			return t;

		var culture = CultureInfo.CurrentCulture;

		if (typeof(T) == typeof(string))
			return (T)(object)Convert.ToString(value, culture);

		// Any other source goes through a cast to string, so converting an int to a long throws
		// here, while the Ecng converter handles conversions between numeric, enum and other
		// types.
		return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, culture, (string)value);
	}

	public static void DoInCulture(CultureInfo culture, Action action)
	{
		var prev = CultureInfo.CurrentCulture;
		CultureInfo.CurrentCulture = culture;

		try
		{
			action();
		}
		finally
		{
			CultureInfo.CurrentCulture = prev;
		}
	}
}

public static class IOHelper
{
	public static int Execute(string fileName, string arg, Action<string> output, Action<string> error)
	{
		using var process = new Process
		{
			StartInfo = new(fileName, arg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true },
		};

		process.OutputDataReceived += (_, e) => { if (e.Data != null) output(e.Data); };
		process.ErrorDataReceived += (_, e) => { if (e.Data != null) error(e.Data); };
		process.Start();
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		process.WaitForExit();

		return process.ExitCode;
	}

	public static string CreateTempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

	public static string ToFullPath(this string path) => Path.GetFullPath(path);

	public static void OpenLink(string url, bool raiseError)
	{
		try
		{
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
		}
		catch when (!raiseError)
		{
		}
	}
}

public static class RandomGen
{
	public static int GetInt(int min, int max) => Random.Shared.Next(min, max + 1);
}

public static class ArrayHelper
{
	public static T[] Empty<T>() => [];
}

public static class TaskHelper
{
	public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken token) => task.WaitAsync(token);
}

public enum CurrencyTypes { USD, RUB }

public class Currency
{
	public CurrencyTypes Type { get; set; }
	public decimal Value { get; set; }
	public override string ToString() => $"{Value.ToString(CultureInfo.InvariantCulture)} {Type}";
}
