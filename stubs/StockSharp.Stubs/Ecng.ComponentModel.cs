// Stand-in for Ecng.ComponentModel (vendor library, not available): only the members the installer calls.
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Ecng.ComponentModel;

public static class ComponentModelHelper
{
	public static string GetFieldDisplayName<TField>(this TField field)
	{
		var name = field.ToString();
		var info = field.GetType().GetField(name);

		return info?.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? name;
	}
}

public interface IItemsSourceItem
{
	string DisplayName { get; }
}

public interface IItemsSourceItem<T> : IItemsSourceItem
{
	T Value { get; }
}

public class ItemsSourceBase<T>
{
	private sealed record Item(T Value, string DisplayName) : IItemsSourceItem<T>
	{
		public override string ToString() => DisplayName;
	}

	private IItemsSourceItem<T>[] _values;

	public IEnumerable<IItemsSourceItem<T>> Values => _values ??= Enum.GetValues(typeof(T)).Cast<T>().Select(v => (IItemsSourceItem<T>)new Item(v, GetName(v))).ToArray();

	protected virtual string GetName(T value) => value.GetFieldDisplayName();
}
