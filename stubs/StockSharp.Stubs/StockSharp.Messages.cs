// Stand-in for StockSharp.Messages (vendor library, not available): only the types the installer uses.
using System.Globalization;

namespace StockSharp.Messages;

public class UserInfoMessage
{
	public long? Id { get; set; }
	public string DisplayName { get; set; }
	public string Email { get; set; }
	public bool CanPublish { get; set; }
	public bool IsEULAAccepted { get; set; }
	public long UploadMaxIconSize { get; set; }
}

public enum CurrencyTypes { USD, RUB }

public class Currency
{
	public CurrencyTypes Type { get; set; }
	public decimal Value { get; set; }
	public override string ToString() => $"{Value.ToString(CultureInfo.InvariantCulture)} {Type}";
}
