/*
 * Static helpers for the bot's text output and callback data. They build Telegram HTML links for
 * users, chats and posts, and format ratings with their changes. They also split long messages
 * under the configured length limit, pick noun forms by number, parse underscore-separated
 * callback strings into typed values, convert to and from base64url, and build multi-language
 * full-text search patterns. The methods keep no shared state. The callback overloads share one
 * split-and-prefix rule and the TryParseObject conversion.
 */
using System.Text;
using System.Text.RegularExpressions;
using NickBuhro.Translit;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Translations;
using ALDENO.Types;
using AngleSharp.Html.Dom;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using System.Diagnostics.CodeAnalysis;
using ALDENO.Extensions;
using HttpUtility = System.Web.HttpUtility;

namespace ALDENO.Helpers
{
    public static class Helper
    {
        /// <summary>
        /// Only the culture is set on the new Translation.
        /// </summary>
        internal static Translation GetTranslation(System.Globalization.CultureInfo cultureInfo)
        {
            return new Translation
            {
                Culture = cultureInfo
            };
        }

        public static string CreateUserLink(long id, string name)
        {
            // The name is HTML-encoded so it cannot break the markup; the &#x200e; marks on both
            // sides keep right-to-left names from reordering the text around the link.
            return $"<a href=\"tg://user?id={id}\">&#x200e;{HttpUtility.HtmlEncode(name)}&#x200e;</a>";
        }

        /// <summary>
        /// External hands never show a delta, because the flag comes from the hand itself.
        /// </summary>
        public static string FormatPlayerRating(HandModel hand, int ratingDelta, bool noDecoration = false)
            => FormatPlayerRating(hand.Rating, ratingDelta, hand.IsExternal, noDecoration);

        /// <summary>
        /// The delta is left out when it is zero or the rating is external, and noDecoration drops
        /// the bold tags. For example, 1500 with +12 gives "&lt;b&gt;1500&lt;/b&gt; [+12↑]".
        /// </summary>
        public static string FormatPlayerRating(int rating, int ratingDelta, bool isExternal, bool noDecoration = false)
        {
            var deltaString = ratingDelta == 0 || isExternal ? "" : " " + FormatRatingDelta(ratingDelta);
            return noDecoration ? $"{rating}{deltaString}" : $"<b>{rating}</b>{deltaString}";
        }

        /// <summary>
        /// For example, 12 gives "[+12↑]", -7 gives "[-7↓]" and 0 gives "[0]", because a negative
        /// number already carries its minus sign.
        /// </summary>
        public static string FormatRatingDelta(int ratingDelta)
            => $"[{(ratingDelta > 0 ? "+" : "")}{ratingDelta}{(ratingDelta > 0 ? "↑" : ratingDelta == 0 ? "" : "↓")}]";

        /// <summary>
        /// Each block is at most MaxMessageLength long. A block ends at the last newline inside the
        /// window, and that newline is kept, or it is cut hard at the limit when the window has no
        /// newline. With a limit of 10, "abc\ndefghijkl" gives "abc\n" and "defghijkl". Empty text
        /// gives an empty list.
        /// </summary>
        public static List<string> SplitLongMessage(string text)
        {
            var blocks = new List<string>();

            var startIndex = 0;

            while (text.Length - startIndex > AldenoConfiguration.MaxMessageLength)
            {
                var toCut = text.Substring(startIndex, AldenoConfiguration.MaxMessageLength);

                var newLinePosition = toCut.LastIndexOf('\n');

                if (newLinePosition != -1)
                {
                    blocks.Add(text.Substring(startIndex, newLinePosition + 1));
                    startIndex += newLinePosition + 1;
                }
                else
                {
                    blocks.Add(text.Substring(startIndex, AldenoConfiguration.MaxMessageLength));
                    startIndex += AldenoConfiguration.MaxMessageLength;
                }
            }

            if (startIndex < text.Length)
            {
                blocks.Add(text.Substring(startIndex, text.Length - startIndex));
            }

            return blocks;
        }

        /// <summary>
        /// Builds a t.me/c link, which needs the chat id without its "-100" prefix. The topic
        /// segment is added only for forum topics. For example, chat -1001234, topic 5 and message
        /// 77 give the path c/1234/5/77.
        /// </summary>
        public static string CreatePostLink(TelegramIds ids)
        {
            if (ids.MessageId == null)
            {
                throw new ArgumentNullException(nameof(ids), "MessageId is mandatory.");
            }

            var chatId = ids.ChatId.ToString().Replace("-100", "");
            var topicId = ids.TopicId != null ? $"{ids.TopicId}/" : "";
            var messageId = ids.MessageId.ToString();

            return string.Format("https://t.me/c/{0}/{1}{2}", chatId, topicId, messageId);
        }

        /// <summary>
        /// Without a genitive form, only 1 takes the nominative. With one, a last digit of 1 takes
        /// the nominative, 2-4 take the genitive, and the other digits take the plural. Numbers
        /// whose last two digits are 5 to 19 always take the plural. So 21 is nominative, 22 is
        /// genitive, and 12 and 25 are plural.
        /// </summary>
        public static string NumDeclension(int number, string nominative, string plural, string? genitive = null)
        {
            if (string.IsNullOrEmpty(genitive))
            {
                return number == 1 ? nominative : plural;
            }
            var forms = new[] { nominative, genitive, plural };
            var cases = new[]{ 2,  0,  1,  1,  1, 2 };

            var index = number % 100 > 4 && number % 100 < 20 ? 2 : cases[number % 10 < 5 ? number % 10 : 5];
            return forms[index];
        }

        /// <summary>
        /// The data must split into exactly two parts, so a value that contains '_' fails. For
        /// example, "join_42" with the prefix "join" gives "42".
        /// </summary>
        public static bool TryParseCallbackLink(string data, string prefix, out string? value)
        {
            value = null;
            var components = data.Split('_');
            if (components.Length != 2 || !prefix.Equals(components[0], StringComparison.Ordinal))
                return false;

            value = components[1];
            return true;
        }

        /// <summary>
        /// The value stays -1 when the prefix check fails, but int.TryParse sets it to 0 when the
        /// number does not parse.
        /// </summary>
        public static bool TryParseCallbackLink(string data, string prefix, out int value)
        {
            value = -1;

            if (!TryParseCallbackLink(data, prefix, out string? componentValue))
                return false;

            if (!int.TryParse(componentValue, out value))
                return false;

            return true;
        }

        public static bool TryParseCallbackLink<TResult1>(string data, string prefix, out TResult1 value1)
            where TResult1 : struct
        {
            value1 = default;

            if (!TryParseCallbackLink(data, prefix, out string? componentValue1))
                return false;

            if (!TryParseObject(componentValue1, out value1))
                return false;

            return true;
        }

        /// <summary>
        /// Expects prefix_int_value. For example, "set_5_True" with bool gives 5 and true.
        /// </summary>
        public static bool TryParseCallbackLink<TResult2>(string data, string prefix, out int value1, out TResult2 value2)
            where TResult2 : struct
        {
            value1 = -1;
            value2 = default;

            var components = data.Split('_');
            if (components.Length != 3 || !prefix.Equals(components[0], StringComparison.Ordinal))
                return false;

            if (!int.TryParse(components[1], out value1))
                return false;

            if (!TryParseObject(components[2], out value2))
                return false;

            return true;
        }

        /// <summary>
        /// Expects exactly four parts: the prefix, an int, and two typed values.
        /// </summary>
        public static bool TryParseCallbackLink<TResult2, TResult3>(string data, string prefix, out int value1, out TResult2 value2, out TResult3 value3)
           where TResult2 : struct
           where TResult3 : struct
        {
            value1 = -1;
            value2 = default;
            value3 = default;

            var components = data.Split('_');
            if (components.Length != 4 || !prefix.Equals(components[0], StringComparison.Ordinal))
                return false;

            if (!int.TryParse(components[1], out value1))
                return false;

            if (!TryParseObject(components[2], out value2))
                return false;

            if (!TryParseObject(components[3], out value3))
                return false;

            return true;
        }
    
            /// <summary>
            /// Like the overload above, except that the first value is also typed through
            /// TryParseObject.
            /// </summary>
            public static bool TryParseCallbackLink<TResult1, TResult2, TResult3>(string data, string prefix, out TResult1 value1, out TResult2 value2, out TResult3 value3)
               where TResult1 : struct
               where TResult2 : struct
               where TResult3 : struct
        {
            value1 = default;
            value2 = default;
            value3 = default;

            var components = data.Split('_');
            if (components.Length != 4 || !prefix.Equals(components[0], StringComparison.Ordinal))
                return false;

            if (!TryParseObject(components[1], out value1))
                return false;

            if (!TryParseObject(components[2], out value2))
                return false;

            if (!TryParseObject(components[3], out value3))
                return false;

            return true;
        }

        /// <summary>
        /// Ints and bools use their TryParse. Enums accept case-insensitive names and also numeric
        /// strings, as Enum.TryParse does.
        /// </summary>
        private static bool TryParseObject<TResult>(string value, out TResult result)
            where TResult : struct
        {
            result = default;
            if (typeof(TResult) == typeof(int))
            {
                if (int.TryParse(value, out var number))
                {
                    result = (TResult)(object)number;
                }
                else return false;
            }
            else if (typeof(TResult).IsEnum)
            {
                if (Enum.TryParse<TResult>(value, ignoreCase: true, out var enumResult))
                {
                    result = enumResult;
                }
                else return false;
            }
            else if (typeof(TResult) == typeof(bool))
            {
                if (bool.TryParse(value, out var boolResult))
                {
                    result = (TResult)(object)boolResult;
                }
                else return false;
            }
            else result = (TResult)(object)value;

            return true;
        }

        /// <summary>
        /// A null url returns the encoded title alone, and a null title becomes "[UNTITLED]".
        /// </summary>
        public static string CreateChatLink(string url, string? title)
        {
            // The title is set by the chat's members, so it is HTML-encoded like user names.
            title = HttpUtility.HtmlEncode(title ?? "[UNTITLED]");
            if (url is null) return title;
            return $"<a href=\"{url}\">{title}</a>";
        }

        /// <summary>
        /// Swaps '+' and '/' for URL-safe characters and drops the padding, so "hi" gives "aGk"
        /// instead of "aGk=".
        /// </summary>
        public static string ToBase64Url(string plainText)
        {
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
            return base64.Replace("+", "-")
                          .Replace("/", "_")
                          .TrimEnd('=');
        }

        public static string FromBase64Url(string base64Url)
        {
            string paddedBase64 = base64Url.Replace("-", "+")
                                           .Replace("_", "/");
            // Padding is restored from the length mod 4. A remainder of 2 needs "==", 3 needs "="
            // and 0 needs none, while a remainder of 1 is not valid base64 and FromBase64String
            // throws. For example, "aGk" becomes "aGk=" and decodes to "hi".
            switch (paddedBase64.Length % 4)
            {
                case 2:
                    paddedBase64 += "==";
                    break;
                case 3:
                    paddedBase64 += "=";
                    break;
                default:
                    break;
            }
            byte[] base64Array = Convert.FromBase64String(paddedBase64);
            return Encoding.UTF8.GetString(base64Array);
        }

        /// <summary>
        /// Создаёт паттерн для поиска FTS по нескольким языкам
        /// </summary>
        /// <param name="query">Строковый запрос</param>
        public static string CreateMultilanguageSearchPattern(string query)
        {
            // Punctuation is removed before splitting, so an empty or punctuation-only query gives
            // an empty pattern. Each word yields its own prefix pattern plus one marked with '<'
            // for each transliteration that changes it.
            var pattern = Regex.Replace(query, "[^\\w ]", "");
            var queryParts = pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            var patterns = new List<string>(queryParts.Length * 2);

            foreach (var part in queryParts)
            {
                // исходное слово с повышенной релевантностью
                patterns.Add($">{part}*");

                // перевод на латиницу
                var translitPart = Transliteration.CyrillicToLatin(part, Language.Unknown);

                if (part != translitPart)
                {
                    patterns.Add($"<{translitPart}*");
                }

                // перевод на кириллицу
                translitPart = Transliteration.LatinToCyrillic(part, Language.Unknown);

                if (part != translitPart)
                {
                    patterns.Add($"<{translitPart}*");
                }
            }

            return string.Join(' ', patterns);
        }
    }
}
