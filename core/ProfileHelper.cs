/*
 * Signs the user in to the community server on a worker thread and keeps the returned profile.
 * Credentials come from a file saved by an earlier auto-logon session, or else from the prompt
 * passed to Register, which must be set before Start for that path to work. LoginTask completes
 * only after a successful sign-in. The _signingIn flag keeps concurrent Start calls from running
 * two sign-ins. With auto-logon the password is stored encrypted and read back next time, and a
 * failing saved sign-in deletes the file.
 */
namespace StockSharp.Installer;

using System.Net;
using System.Text.Json;

using Ecng.Configuration;

using Microsoft.AspNetCore.DataProtection;

using StockSharp.Community;
using StockSharp.Configuration;
using StockSharp.Logging;
using StockSharp.Messages;

public class ProfileHelper : BaseLogReceiver
{
	private record SavedCredentials(string Email, string Password);

	// the saved password is encrypted with the user's data protection key (on Windows kept by DPAPI)
	private static readonly IDataProtector _protector = DataProtectionProvider.Create("StockSharp.Installer").CreateProtector("credentials");

	/// <summary>
	/// RunContinuationsAsynchronously keeps continuations such as the update check off the sign-in
	/// thread. This source is only ever completed and never faulted, so waiters see nothing when
	/// sign-in fails.
	/// </summary>
	private readonly TaskCompletionSource _login = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private Func<ServerCredentials, Task<ServerCredentials>> _credentialsRequest;
	private Action<Exception> _loginError;
	/// <summary>
	/// Holds 0 or 1 and is swapped with Interlocked so only one Start call launches SignInAsync. It
	/// is reset in SignInAsync's finally block, which allows a retry after failure.
	/// </summary>
	private int _signingIn;

	public ProfileHelper(ILogSource parent)
	{
		Parent = parent;
	}

	private static string CredentialsPath => Path.Combine(Paths.AppDataPath, "credentials.json");

	public Task LoginTask => _login.Task;
	public UserInfoMessage Message { get; private set; }
	public bool IsLoggedIn => Message is not null;
	public string UserName => Message?.DisplayName;
	public bool CanPublish => Message?.CanPublish == true;
	public long UploadMaxIconSize => Message?.UploadMaxIconSize ?? 0;
	public bool IsEULAAccepted => Message?.IsEULAAccepted == true;

	public void Register(Func<ServerCredentials, Task<ServerCredentials>> credentialsRequest, Action<Exception> loginError)
	{
		_credentialsRequest = credentialsRequest;
		_loginError = loginError;
	}

	public void Start()
	{
		if (IsLoggedIn || Interlocked.Exchange(ref _signingIn, 1) == 1)
			return;

		Task.Run(SignInAsync);
	}

	private async Task SignInAsync()
	{
		var saved = File.Exists(CredentialsPath);

		try
		{
			// Saved credentials take priority over the prompt. A null from the prompt, or no
			// prompt registered, ends the attempt quietly and leaves LoginTask pending.
			var cred = saved ? LoadCredentials() : _credentialsRequest is null ? null : await _credentialsRequest(null);

			if (cred is null)
				return;

			Message = ConfigManager.GetService<IAuthenticationClient>().Login(cred);

			// The SecureString is turned into plain text through NetworkCredential only so the
			// protector can encrypt it before it reaches disk. Signing in without auto-logon
			// removes a previously saved file.
			if (cred.AutoLogon)
				File.WriteAllText(CredentialsPath, JsonSerializer.Serialize(new SavedCredentials(cred.Email, _protector.Protect(new NetworkCredential(string.Empty, cred.Password).Password))));
			else if (saved)
				File.Delete(CredentialsPath);

			this.AddInfoLog("signed in as {0}", UserName);
			_login.TrySetResult();
		}
		catch (Exception ex)
		{
			this.AddErrorLog(ex);

			// saved credentials that fail are not tried again
			if (saved)
				File.Delete(CredentialsPath);

			_loginError?.Invoke(ex);
		}
		finally
		{
			_signingIn = 0;
		}
	}

	private static ServerCredentials LoadCredentials()
	{
		var saved = JsonSerializer.Deserialize<SavedCredentials>(File.ReadAllText(CredentialsPath));
		// Loaded credentials come back with AutoLogon set, so a successful sign-in rewrites the
		// file and a failing one deletes it.
		return new() { Email = saved.Email, Password = new NetworkCredential(string.Empty, _protector.Unprotect(saved.Password)).SecurePassword, AutoLogon = true };
	}

	public async Task AcceptEULA()
	{
		var client = ConfigManager.GetService<IProfileClient>();
		await Task.Run(client.AcceptEULA);
		// The profile is fetched again after the server records acceptance, so IsEULAAccepted and
		// the other properties reflect the change.
		Message = client.GetProfile();
	}
}
