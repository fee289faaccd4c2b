// Stand-in for StockSharp.Messages (vendor library, not available): only the types the installer uses.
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
