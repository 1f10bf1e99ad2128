using ALDENO.ExternalRatings.Models;
using ALDENO.DataProviders.Models;

namespace ALDENO.ExternalRatings.Abstractions
{
    /// <summary>
    /// None is the first member, so it is also the default value of the enum.
    /// </summary>
    public enum LoadProfileError
    {
        None,
        IncorrectUri,
        UnavailableUri,
        IncorrectId,
        ParsingError
    }

    /// <summary>
    /// Loads profiles from one external rating system named by RatingSystemName.
    /// </summary>
    public interface IExternalProfileProvider
    {
        string RatingSystemName { get; }

        string CreateProfileLink(int profileId, string name);

        /// <summary>
        /// Overloads load by numeric id or by link id. Both return the profile together with an
        /// error code.
        /// </summary>
        Task<(ExternalProfile? profile, LoadProfileError code)> TryLoadProfileAsync(
            int profileId,
            CancellationToken cancellationToken);

        Task<(ExternalProfile? profile, LoadProfileError code)> TryLoadProfileAsync(
            string linkId,
            CancellationToken cancellationToken);

        /// <summary>
        /// Проверяет, подтверждён ли уже игрок на внешнем сервере и обновляет его данные в БД.
        /// </summary>
        /// <param name="player">Текущая модель игрока в ALDENO.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <returns>Обновлённая модель игрока после проверки подтверждения и синхронизации данных.</returns>
        Task<PlayerModel?> CheckConfirmationAsync(PlayerModel player, CancellationToken cancellationToken);
    }
}
