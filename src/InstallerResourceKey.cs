namespace StockSharp.Installer.UI;

/// <summary>
/// Installer resources keys.
/// </summary>
public enum InstallerResourceKey
{
	/// <summary>
	/// Background (install access).
	/// </summary>
	ButtonInstallBackground,

	/// <summary>
	/// Background (update access).
	/// </summary>
	ButtonUpdateBackground,

	/// <summary>
	/// Background (repair access).
	/// </summary>
	ButtonRepairBackground,

	/// <summary>
	/// Background (skip access).
	/// </summary>
	ButtonSkipBackground,

	/// <summary>
	/// Background (remove access).
	/// </summary>
	ButtonRemoveBackground,

	/// <summary>
	/// Icon brush.
	/// </summary>
	ButtonIconBrush,

	/// <summary>
	/// Icon inactive brush.
	/// </summary>
	ButtonIconInactiveBrush,

	/// <summary>
	/// Hyperlink brush.
	/// </summary>
	HyperlinkBrush,
}
