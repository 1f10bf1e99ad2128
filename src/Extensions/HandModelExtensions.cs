/*
 * Treats a hand as a Telegram user when either its id or its username is known. A hand counts as
 * not qualified while its points stay strictly below EloQualificationPoints.
 */
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;

namespace ALDENO.Extensions;

public static class HandModelExtensions
{
    public static bool IsTelegramUser(this HandModel hand) => hand.TelegramUserId != null || hand.TelegramUsername != null;

    public static bool IsNotQualified(this HandModel hand) => hand.QualificationPoints < AldenoConfiguration.EloQualificationPoints;
}
