/*
 * Stores player avatars as PNG files named by a new GUID in the configured avatars folder. Each
 * upload source (form file, URL, stream) first writes the raw bytes to the target path. The file
 * is then decoded again and overwritten as a PNG whose sides are no larger than the configured
 * maximum. The SetAvatarImageAsync overloads upload first. Then, under a per-player lock shared by
 * all instances, they record the new image with the player service and delete the previous avatar
 * file.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Services;

public class ImageStore(HttpClient _httpClient, IPlayerService _playerService, AldenoConfiguration _configuration) : IImageStore
{
	public const string AVATAR_EXTENSION = ".png";

	/// <summary>
	/// Static, so the per-player locks hold across every ImageStore instance; entries are created
	/// on demand and dropped when no caller holds them.
	/// </summary>
	private static readonly ConcurrentDictionary<int, SemaphoreSlim> _playerLocks = new();

	public FileStream? GetAvatar(Guid filename)
	{
		var path = GetAvatarPath(filename);

		if (!File.Exists(path))
			return null;

		// The caller owns the returned stream and must dispose it.
		return File.OpenRead(path);
	}

	public async Task<Guid> UploadAvatarAsync(IFormFile file, CancellationToken cancellationToken = default)
	{
		EnsureDirectoryExists();

		var filename = Guid.NewGuid();
		var path = GetAvatarPath(filename);

		await using (var stream = new FileStream(path, FileMode.Create))
		{
			await file.CopyToAsync(stream, cancellationToken);
		}

		// The file was written under its .png name whatever the upload's format was; this step
		// decodes it by its content and saves it again as a real PNG.
		ConvertToPngAndResize(path, _configuration.AvatarMaxSize);

		return filename;
	}

	public async Task<Guid> SetAvatarImageAsync(int playerId, string url, CancellationToken cancellationToken = default)
	{
		var filename = await UploadAvatarAsync(url, cancellationToken);

		return await SetUserAvatar(playerId, filename, null, cancellationToken);
	}

	public async Task<Guid> SetAvatarImageAsync(int playerId, IFormFile file, CancellationToken cancellationToken = default)
	{
		var filename = await UploadAvatarAsync(file, cancellationToken);

		return await SetUserAvatar(playerId, filename, null, cancellationToken);
	}

	public async Task<Guid> SetAvatarImageAsync(int playerId, Stream stream, string? telegramFileId = null, CancellationToken cancellationToken = default)
	{
		var filename = await UploadAvatarAsync(stream, cancellationToken);

		return await SetUserAvatar(playerId, filename, telegramFileId, cancellationToken);
	}

	private async Task<Guid> SetUserAvatar(int playerId, Guid imageName, string? telegramFileId, CancellationToken cancellationToken)
	{
		// Serialises avatar changes for one player, so reading the old avatar, recording the new
		// one and deleting the old file happen as one step relative to other changes for the same
		// player.
		var playerLock = _playerLocks.GetOrAdd(playerId, _ => new SemaphoreSlim(1, 1));

		await playerLock.WaitAsync(cancellationToken);

		try
		{
			var player = await _playerService.GetPlayerAsync(playerId, includeImages: true, cancellationToken: cancellationToken) ?? throw new PlayerNotFoundException(playerId);
			// The stored image name must be a GUID string, because Guid.Parse below throws
			// otherwise.
			var existingAvatar = player.Images.FirstOrDefault(i => i.Type == ImageType.Avatar);

			await _playerService.SetAvatarImageAsync(player, imageName, telegramFileId, cancellationToken);

			// The old file goes only once the player refers to the new one.
			if (existingAvatar is not null)
				RemoveAvatarFile(Guid.Parse(existingAvatar.Name));

			return imageName;
		}
		finally
		{
			playerLock.Release();

			// After Release, a count of 1 means no caller holds the lock, so the entry is removed
			// to keep the dictionary from growing with every player id.
			if (playerLock.CurrentCount == 1)
			{
				_playerLocks.TryRemove(playerId, out _);
			}
		}
	}

	/// <summary>
	/// Delete failures are swallowed: the new avatar is already recorded by then, so a leftover old
	/// file does not fail the call.
	/// </summary>
	private void RemoveAvatarFile(Guid imageName)
	{
		try
		{
			var path = GetAvatarPath(imageName);

			File.Delete(path);
		}
		catch { }
	}

	public async Task<Guid> UploadAvatarAsync(string url, CancellationToken cancellationToken = default)
	{
		EnsureDirectoryExists();

		var filename = Guid.NewGuid();
		var path = GetAvatarPath(filename);

		// ResponseHeadersRead lets the body stream straight into the file instead of being
		// buffered first. EnsureSuccessStatusCode throws on a non-2xx reply before any file is
		// created.
		using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
		response.EnsureSuccessStatusCode();

		using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
		await using (var fileStream = new FileStream(path, FileMode.Create))
		{
			await stream.CopyToAsync(fileStream, cancellationToken);
		}

		ConvertToPngAndResize(path, _configuration.AvatarMaxSize);

		return filename;
	}

	public async Task<Guid> UploadAvatarAsync(Stream stream, CancellationToken cancellationToken = default)
	{
		EnsureDirectoryExists();

		var filename = Guid.NewGuid();
		var path = GetAvatarPath(filename);

		await using (var fileStream = new FileStream(path, FileMode.Create))
		{
			await stream.CopyToAsync(fileStream, cancellationToken);
		}

		ConvertToPngAndResize(path, _configuration.AvatarMaxSize);

		return filename;
	}

	#region Private Methods

	private void EnsureDirectoryExists()
	{
		if (!Directory.Exists(_configuration.AvatarsPath))
			Directory.CreateDirectory(_configuration.AvatarsPath);
	}

	private string GetAvatarPath(Guid filename) =>
		Path.Combine(_configuration.AvatarsPath, $"{filename}{AVATAR_EXTENSION}");

	private static void ConvertToPngAndResize(string imagePath, int avatarMaxSize)
	{
		using var image = Image.Load(imagePath);

		// ResizeMode.Max fits the image inside a square of avatarMaxSize and keeps its aspect
		// ratio. With a maximum of 256, a 1000×500 image becomes 256×128. Images already within
		// the limit keep their size but are still saved as PNG.
		if (image.Width > avatarMaxSize || image.Height > avatarMaxSize)
		{
			var newSize = new ResizeOptions()
			{
				Mode = ResizeMode.Max,
				Size = new Size(avatarMaxSize)
			};
			image.Mutate(x => x.Resize(newSize));
		}

		image.SaveAsPng(imagePath);
	}

	#endregion Private Methods
}
