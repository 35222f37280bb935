/*
 * Turns a licence-server error code into a Russian message for the user. Known codes get fixed
 * text. Any other code shows the server's own message, or a generic rejection text when that
 * message is null or empty.
 */
namespace PrilaRel.Shared.Licensing
{
    /// <summary>Error codes of the licence server and their user-facing text.</summary>
    internal static class LicenseErrors
    {
        /// <summary>
        /// No case in Describe handles BadRequest, so it takes the default branch like any unknown
        /// code.
        /// </summary>
        public const string BadRequest = "bad_request";
        public const string KeyNotFound = "key_not_found";
        public const string KeyRevoked = "key_revoked";
        public const string WrongProduct = "wrong_product";
        public const string BoundToOtherMachine = "bound_to_other_machine";
        public const string TrialUsed = "trial_used";
        public const string RateLimited = "rate_limited";

        public static string Describe(string code, string serverMessage)
        {
            // The switch matches code by exact, case-sensitive string equality, so a code in
            // different letter case falls to default.
            switch (code)
            {
                case KeyNotFound:
                    return "Ключ не найден. Проверьте, что он введён без ошибок.";
                case KeyRevoked:
                    return "Ключ отозван. Обратитесь в поддержку PrilaRel.";
                case WrongProduct:
                    return "Этот ключ выдан для другого плагина PrilaRel.";
                case BoundToOtherMachine:
                    return "Ключ уже активирован на другом компьютере. Один ключ действует только на одном компьютере.";
                case TrialUsed:
                    return "Пробный период на этом компьютере уже использован.";
                case RateLimited:
                    return "Слишком много попыток. Повторите через несколько минут.";
                default:
                    // An unknown code with a non-empty server message returns that message.
                    // Otherwise the break drops to the generic text after the switch.
                    if (!string.IsNullOrEmpty(serverMessage)) return serverMessage;
                    break;
            }
            return "Сервер лицензий отклонил запрос.";
        }
    }
}
