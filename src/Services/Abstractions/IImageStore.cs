using Microsoft.AspNetCore.Http;

namespace ALDENO.Services.Abstractions;

/// <summary>
/// Avatar storage. Each SetAvatarImageAsync overload calls UploadAvatarAsync once and returns the
/// saved file name as a Guid. The UploadAvatarAsync overloads accept a form file, a URL or a
/// stream.
/// </summary>
public interface IImageStore
{
    /// <summary>
    /// Returns null when there is no stream for the file name. The caller disposes a returned
    /// FileStream.
    /// </summary>
    FileStream? GetAvatar(Guid filename);

    /// <summary>
    /// Устанавливает аватар для игрока из URL, вызывая UploadAvatarAsync один раз
    /// </summary>
    /// <param name="playerId">ID игрока</param>
    /// <param name="url">URL изображения</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Имя сохраненного файла (GUID)</returns>
    Task<Guid> SetAvatarImageAsync(int playerId, string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// Устанавливает аватар для игрока из IFormFile, вызывая UploadAvatarAsync один раз
    /// </summary>
    /// <param name="playerId">ID игрока</param>
    /// <param name="file">Файл изображения</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Имя сохраненного файла (GUID)</returns>
    Task<Guid> SetAvatarImageAsync(int playerId, IFormFile file, CancellationToken cancellationToken = default);

    /// <summary>
    /// Устанавливает аватар для игрока из потока, вызывая UploadAvatarAsync один раз
    /// </summary>
    /// <param name="playerId">ID игрока</param>
    /// <param name="stream">Поток данных изображения</param>
    /// <param name="telegramFileId">Fileid telegram</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Имя сохраненного файла (GUID)</returns>
    Task<Guid> SetAvatarImageAsync(int playerId, Stream stream, string? telegramFileId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Загружает аватар из IFormFile и возвращает имя сохраненного файла
    /// </summary>
    /// <param name="file">Файл изображения</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Имя сохраненного файла</returns>
    Task<Guid> UploadAvatarAsync(IFormFile file, CancellationToken cancellationToken = default);

    /// <summary>
    /// Загружает аватар из URL и возвращает имя сохраненного файла
    /// </summary>
    /// <param name="url">URL изображения</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Имя сохраненного файла</returns>
    Task<Guid> UploadAvatarAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// Загружает аватар из потока и возвращает имя сохраненного файла
    /// </summary>
    /// <param name="stream">Поток данных изображения</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Имя сохраненного файла</returns>
    Task<Guid> UploadAvatarAsync(Stream stream, CancellationToken cancellationToken = default);
}
