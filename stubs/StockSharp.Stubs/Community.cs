// Stand-in for the vendor's community server and its client library StockSharp.Community (not available): an in-process server keeping its data in community.json (uploads in files/ beside it) in the folder named by env var STOCKSHARP_COMMUNITY_DIR, else Paths.AppDataPath.
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.Json;

using Ecng.Common;
using StockSharp.Configuration;
using StockSharp.Messages;

namespace StockSharp.Community;

[Flags]
public enum ProductContentTypes { Connector = 1, Strategy = 2, StandaloneEXE = 4, StockConnector = 8, CryptoConnector = 16, SourceCode = 32 }
public enum ProductScopes { Public, Restricted, Private }
public enum ProductPriceTypes { Once, Month, Year }
public enum PackageRepositories { NuGet }

public class ProductInfoMessage
{
	public long Id { get; set; }
	public string Name { get; set; }
	public string Description { get; set; }
	public string PackageId { get; set; }
	public string DocUrl { get; set; }
	public long Author { get; set; }
	public long Picture { get; set; }
	public ProductContentTypes ContentType { get; set; }
	public ProductScopes Scope { get; set; }
	public ProductPriceTypes PriceType { get; set; }
	public Currency Price { get; set; }
	public Currency RenewPrice { get; set; }
	public PackageRepositories Repository { get; set; }
}

public class ProductFeedbackMessage
{
	public long Author { get; set; }
	public int Rating { get; set; }
	public string Text { get; set; }
	public DateTimeOffset CreationDate { get; set; }
}

public class FileInfoMessage { public long Id { get; set; } }

public class ServerCredentials
{
	public string Email { get; set; }
	public SecureString Password { get; set; }
	public bool AutoLogon { get; set; }
}

public interface IAuthenticationClient { ServerCredentials Credentials { get; } UserInfoMessage Login(ServerCredentials credentials); void Logout(); }

public interface IProfileClient { UserInfoMessage GetProfile(); UserInfoMessage GetUserProfile(long userId); IEnumerable<UserInfoMessage> Find(string pattern); void AcceptEULA(); }

public interface IProductClient
{
	IEnumerable<ProductInfoMessage> GetProducts();
	IEnumerable<long> GetPurchasedProducts();
	IEnumerable<ProductFeedbackMessage> GetFeedbacks(long productId);
	ProductInfoMessage AddProduct(ProductInfoMessage product);
	void UpdateProduct(ProductInfoMessage product);
	void AddPermission(long productId, long userId);
	void RemovePermission(long productId, long userId);
	IEnumerable<long> GetPermissions(long productId);
	void SendFeedback(ProductInfoMessage product, int rating, string comment);
}

public interface IFileClient { FileInfoMessage Upload(string fileName, byte[] body, bool isPublic, Action<long, long> progress, Func<bool> isCancelled); }

public static class Extensions
{
	public static ProductInfoMessage Installer => new()
	{
		Id = 1, PackageId = "StockSharp.Installer", Name = "StockSharp Installer", ContentType = ProductContentTypes.StandaloneEXE,
		Description = "Installs, updates and removes StockSharp products.",
	};
}

public static class CommunityServicesRegistry
{
	static CommunityServicesRegistry() => CommunityStandIn.ServeFiles();

	public static CommunityStandIn StandIn { get; } = new();
	public static IProductClient ProductClient => StandIn;
	public static IFileClient FileClient => StandIn;
	public static IProfileClient ProfileClient => StandIn;
	public static IAuthenticationClient AuthenticationClient => StandIn;
}

public class CommunityStandIn : IAuthenticationClient, IProfileClient, IProductClient, IFileClient
{
	sealed class Data
	{
		public List<UserInfoMessage> Users { get; set; } = [];
		public List<ProductInfoMessage> Products { get; set; } = [];
		public Dictionary<long, HashSet<long>> Permissions { get; set; } = new();
		public Dictionary<long, HashSet<long>> Purchases { get; set; } = new();
		public Dictionary<long, List<ProductFeedbackMessage>> Feedbacks { get; set; } = new();
		public long LastFileId { get; set; }
	}

	static readonly object _lock = new();
	static readonly JsonSerializerOptions _json = new() { WriteIndented = true };
	long _userId;

	public ServerCredentials Credentials { get; private set; }

	static string Dir => Environment.GetEnvironmentVariable("STOCKSHARP_COMMUNITY_DIR") is { Length: > 0 } d ? d : Paths.AppDataPath;

	static T Use<T>(Func<Data, T> f, bool save = false)
	{
		lock (_lock)
		{
			var path = Path.Combine(Dir, "community.json");
			var data = File.Exists(path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(path), _json) : new Data();
			var result = f(data);
			if (save)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, JsonSerializer.Serialize(data, _json));
			}
			return result;
		}
	}

	static void Change(Action<Data> a) => Use(d => { a(d); return 0; }, true);

	static V Get<V>(Dictionary<long, V> map, long key) where V : new() => map.TryGetValue(key, out var v) ? v : map[key] = new();

	static UserInfoMessage User(Data d, long id) => d.Users.FirstOrDefault(u => u.Id == id) ?? throw new ArgumentException($"No user with id {id}.");

	UserInfoMessage Me(Data d) => Credentials == null ? throw new InvalidOperationException("Not signed in to the community server.") : User(d, _userId);

	ProductInfoMessage Own(Data d, long productId)
	{
		var me = Me(d);
		var p = d.Products.FirstOrDefault(x => x.Id == productId) ?? throw new ArgumentException($"No product with id {productId}.");
		return p.Author == me.Id ? p : throw new UnauthorizedAccessException($"Only the author of product {productId} may change it.");
	}

	static void CheckScope(UserInfoMessage me, ProductScopes scope)
	{
		if (scope != ProductScopes.Private && !me.CanPublish)
			throw new UnauthorizedAccessException($"User {me.DisplayName} may not publish {scope} products.");
	}

	public UserInfoMessage Login(ServerCredentials credentials)
	{
		var email = credentials?.Email?.Trim();
		if (string.IsNullOrEmpty(email))
			throw new ArgumentException("Signing in needs an e-mail address.", nameof(credentials));
		if (credentials.Password is not { Length: > 0 })
			throw new ArgumentException("Signing in needs a password.", nameof(credentials));
		return Use(d =>
		{
			var u = d.Users.FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
			// Unlike the real community server, which checks the password of an existing account,
			// this stub accepts any non-empty password. It creates an account for an unknown
			// e-mail, numbering it from the current user count.
			if (u == null)
				d.Users.Add(u = new() { Id = d.Users.Count + 1, Email = email, DisplayName = email.Split('@')[0], UploadMaxIconSize = 100 * 1024 });
			(Credentials, _userId) = (credentials, u.Id.Value);
			return u;
		}, true);
	}

	public void Logout() => (Credentials, _userId) = (null, 0);

	public UserInfoMessage GetProfile() => Use(Me);
	public UserInfoMessage GetUserProfile(long userId) => Use(d => User(d, userId));
	public void AcceptEULA() => Change(d => Me(d).IsEULAAccepted = true);
	public void SetCanPublish(long userId, bool canPublish) => Change(d => User(d, userId).CanPublish = canPublish);

	public IEnumerable<UserInfoMessage> Find(string pattern) => Use(d => d.Users.Where(u =>
		u.DisplayName.Contains(pattern ?? "", StringComparison.OrdinalIgnoreCase) || u.Email.Contains(pattern ?? "", StringComparison.OrdinalIgnoreCase)).ToArray());

	public IEnumerable<ProductInfoMessage> GetProducts() => Use(d => d.Products.Where(p => p.Scope == ProductScopes.Public
		|| Credentials != null && (p.Author == _userId || Get(d.Permissions, p.Id).Contains(_userId))).Prepend(Extensions.Installer).ToArray());

	public ProductInfoMessage AddProduct(ProductInfoMessage product) => Use(d =>
	{
		var me = Me(d);
		if (string.IsNullOrWhiteSpace(product.Name) || string.IsNullOrWhiteSpace(product.PackageId))
			throw new ArgumentException("A product needs a name and a package id.");
		if (d.Products.Append(Extensions.Installer).Any(p => p.PackageId.Equals(product.PackageId, StringComparison.OrdinalIgnoreCase)))
			throw new ArgumentException($"Package id '{product.PackageId}' belongs to another product.");
		CheckScope(me, product.Scope);
		product.Id = d.Products.Append(Extensions.Installer).Max(p => p.Id) + 1;
		product.Author = me.Id.Value;
		d.Products.Add(product);
		return product;
	}, true);

	public void UpdateProduct(ProductInfoMessage product) => Change(d =>
	{
		var s = Own(d, product.Id);
		CheckScope(Me(d), product.Scope);
		s.Description = product.Description ?? s.Description;
		s.DocUrl = product.DocUrl ?? s.DocUrl;
		(s.ContentType, s.Scope, s.Picture, s.Repository) = (product.ContentType, product.Scope, product.Picture, product.Repository);
		if (product.Price != null)
			(s.Price, s.PriceType) = (product.Price, product.PriceType);
		s.RenewPrice = product.RenewPrice ?? s.RenewPrice;
	});

	public void AddPermission(long productId, long userId) => Change(d => { Own(d, productId); User(d, userId); Get(d.Permissions, productId).Add(userId); });
	public void RemovePermission(long productId, long userId) => Change(d => { Own(d, productId); Get(d.Permissions, productId).Remove(userId); });
	public IEnumerable<long> GetPermissions(long productId) => Use(d => Get(d.Permissions, productId).ToArray());

	public IEnumerable<long> GetPurchasedProducts() => Use(d => Credentials == null ? [] : Get(d.Purchases, _userId).ToArray());
	public void RecordPurchase(long userId, long productId) => Change(d => Get(d.Purchases, userId).Add(productId));

	public IEnumerable<ProductFeedbackMessage> GetFeedbacks(long productId) => Use(d => Get(d.Feedbacks, productId).ToArray());

	public void SendFeedback(ProductInfoMessage product, int rating, string comment) => Change(d =>
	{
		var me = Me(d);
		if (product.Id != Extensions.Installer.Id && d.Products.All(p => p.Id != product.Id))
			throw new ArgumentException($"No product with id {product.Id}.");
		if (rating is < 1 or > 5)
			throw new ArgumentOutOfRangeException(nameof(rating), rating, "A rating is from 1 to 5.");
		var list = Get(d.Feedbacks, product.Id);
		list.RemoveAll(f => f.Author == me.Id);
		list.Add(new() { Author = me.Id.Value, Rating = rating, Text = comment, CreationDate = DateTimeOffset.Now });
	});

	// the server's file store: the program reads an uploaded file from https://stocksharp.com/file/{id}, which is mapped to a loopback HTTP server here
	static readonly TcpListener _files = new(IPAddress.Loopback, 0);

#pragma warning disable SYSLIB0014 // the program reads the files through WebRequest
	sealed class FileAddress : IWebRequestCreate
	{
		public WebRequest Create(Uri uri) => WebRequest.Create($"http://{_files.LocalEndpoint}/file/{uri.Segments[^1]}");
	}

	internal static void ServeFiles()
	{
		_files.Start();
		WebRequest.RegisterPrefix("https://stocksharp.com/file/", new FileAddress());
#pragma warning restore SYSLIB0014
		Task.Run(async () =>
		{
			while (true)
				_ = AnswerAsync(await _files.AcceptTcpClientAsync());
		});
	}

	// answers "GET /file/{id}" with the stored file, 404 when there is none
	static async Task AnswerAsync(TcpClient client)
	{
		using (client)
		{
			var stream = client.GetStream();
			using var reader = new StreamReader(stream, leaveOpen: true);
			var target = (await reader.ReadLineAsync())?.Split(' ') is [_, var t, ..] ? t : "";
			while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
			var dir = Path.Combine(Dir, "files");
			var file = long.TryParse(target.Split('/')[^1], out var id) && Directory.Exists(dir) ? Directory.EnumerateFiles(dir, $"{id}_*").FirstOrDefault() : null;
			var body = file == null ? [] : await File.ReadAllBytesAsync(file);
			var type = Path.GetExtension(file ?? "").ToLowerInvariant() switch
			{
				".svg" => "image/svg+xml", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".bmp" => "image/bmp", ".ico" => "image/x-icon",
				_ => "application/octet-stream",
			};
			await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(file == null ? "404 Not Found" : "200 OK")}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
			await stream.WriteAsync(body);
		}
	}

	public FileInfoMessage Upload(string fileName, byte[] body, bool isPublic, Action<long, long> progress, Func<bool> isCancelled)
	{
		var id = Use(d =>
		{
			Me(d);
			if (isCancelled?.Invoke() == true)
				throw new OperationCanceledException();
			var dir = Path.Combine(Dir, "files");
			Directory.CreateDirectory(dir);
			File.WriteAllBytes(Path.Combine(dir, $"{++d.LastFileId}_{Path.GetFileName(fileName)}"), body);
			return d.LastFileId;
		}, true);
		progress?.Invoke(body.Length, body.Length);
		return new() { Id = id };
	}
}
