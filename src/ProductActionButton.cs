/*
 * Toggle button for one product action. It is checked when its ActionType equals CurrentAction,
 * and it shows an icon chosen by action and colored by check state. Both values come from
 * multi-bindings set up in the constructor. When several buttons share one CurrentAction, only the
 * one whose ActionType matches is checked. A change of IsChecked from the UI writes this button's
 * ActionType back into CurrentAction.
 */
namespace StockSharp.Installer.UI;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

using StockSharp.Xaml.Converters;

using Ecng.Common;
using Ecng.Xaml;

public class ProductActionButton : ToggleButton
{
	private class IconConverter : IMultiValueConverter
	{
		private readonly ProductActionButton _parent;

		public IconConverter(ProductActionButton parent)
		{
			_parent = parent;
		}

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// Expects four values in the order the constructor binds them: action, IsChecked,
			// active brush, inactive brush.
			if (values == null || values.Length != 4)
				return false;

			var action = (ProductAction)values[0];
			// When checked it uses IconBrush; when unchecked or null it uses IconInactiveBrush. A
			// brush that is unset or not a SolidColorBrush becomes black, so a checked button with
			// a gradient IconBrush draws a black icon.
			var brush = (values[1] as bool? ?? false ? values[2] : values[3]) as SolidColorBrush ?? Brushes.Black;

			// None gives no icon, and an undefined enum value throws.
			switch (action)
			{
				case ProductAction.None:
					return null;
				case ProductAction.Install:
					return ColoredIconConverter.GetImage("Download2", brush);
				case ProductAction.Update:
					return ColoredIconConverter.GetImage("Update", brush);
				case ProductAction.Repair:
					return ColoredIconConverter.GetImage("Refresh", brush);
				case ProductAction.Remove:
					return ColoredIconConverter.GetImage("Remove2", brush);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	public static readonly DependencyProperty ActionTypeProperty =
		DependencyProperty.Register(nameof(ActionType), typeof(ProductAction), typeof(ProductActionButton));

	public ProductAction ActionType
	{
		get => (ProductAction)GetValue(ActionTypeProperty);
		set => SetValue(ActionTypeProperty, value);
	}

	public static readonly DependencyProperty CurrentActionProperty =
		DependencyProperty.Register(nameof(CurrentAction), typeof(ProductAction), typeof(ProductActionButton));

	public ProductAction CurrentAction
	{
		get => (ProductAction)GetValue(CurrentActionProperty);
		set => SetValue(CurrentActionProperty, value);
	}

	public static readonly DependencyProperty IconProperty =
		DependencyProperty.Register(nameof(Icon), typeof(ImageSource), typeof(ProductActionButton));

	public ImageSource Icon
	{
		get => (ImageSource)GetValue(IconProperty);
		set => SetValue(IconProperty, value);
	}

	public static readonly DependencyProperty IconBrushProperty =
		DependencyProperty.Register(nameof(IconBrush), typeof(Brush), typeof(ProductActionButton));

	public Brush IconBrush
	{
		get => (Brush)GetValue(IconBrushProperty);
		set => SetValue(IconBrushProperty, value);
	}

	public static readonly DependencyProperty IconInactiveBrushProperty =
		DependencyProperty.Register(nameof(IconInactiveBrush), typeof(Brush), typeof(ProductActionButton));

	public Brush IconInactiveBrush
	{
		get => (Brush)GetValue(IconInactiveBrushProperty);
		set => SetValue(IconInactiveBrushProperty, value);
	}

	static ProductActionButton()
	{
		// Uses this type as the default style key, so the theme's style for ProductActionButton is
		// applied.
		DefaultStyleKeyProperty.OverrideMetadata(typeof(ProductActionButton), new FrameworkPropertyMetadata(typeof(ProductActionButton)));
	}

	public ProductActionButton()
	{
		var binding = new MultiBinding
		{
			Converter = new ActionToIsCheckedConverter(this),
		};
		// ActionType is read only once (OneTime), so changing it later does not re-evaluate
		// IsChecked through this binding.
		binding.Bindings.Add(new Binding(nameof(ActionType)) { Source = this, Mode = BindingMode.OneTime });
		binding.Bindings.Add(new Binding(nameof(CurrentAction)) { Source = this });
		SetBinding(IsCheckedProperty, binding);

		// IsChecked is one of the inputs, so the icon color changes on every toggle.
		this.SetMultiBinding(IconProperty, new IconConverter(this),
			new Binding(nameof(ActionType)) { Source = this },
			new Binding(nameof(IsChecked)) { Source = this },
			new Binding(nameof(IconBrush)) { Source = this },
			new Binding(nameof(IconInactiveBrush)) { Source = this }
		);
	}

	private class ActionToIsCheckedConverter : IMultiValueConverter
	{
		private readonly ProductActionButton _parent;

		public ActionToIsCheckedConverter(ProductActionButton parent)
		{
			_parent = parent;
		}

		object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			if (values == null || values.Length != 2)
				return false;

			var action = (ProductAction)values[0];
			var currentAction = (ProductAction)values[1];

			// Plain enum equality, so each action matches only itself.
			return action == currentAction;
		}

		object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			// Binding.DoNothing leaves ActionType unchanged. The second slot writes this button's
			// ActionType into CurrentAction whatever the new IsChecked value is.
			return new[] { Binding.DoNothing, _parent.ActionType };
		}
	}
}
