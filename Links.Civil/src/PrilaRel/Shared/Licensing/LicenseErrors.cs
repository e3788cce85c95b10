/*
 * Maps license-server error codes to user-facing text. Known codes get fixed wording, while
 * anything else, bad_request and a null code included, falls back to the server's own message. If
 * that message is empty too, a generic refusal is returned.
 */
namespace PrilaRel.Shared.Licensing
{
    /// <summary>Коды ошибок, которые сервер лицензий возвращает в поле error.</summary>
    internal static class LicenseErrors
    {
        public const string BadRequest = "bad_request";
        public const string KeyNotFound = "key_not_found";
        public const string KeyRevoked = "key_revoked";
        public const string WrongProduct = "wrong_product";
        public const string BoundToOtherMachine = "bound_to_other_machine";
        public const string TrialUsed = "trial_used";
        public const string RateLimited = "rate_limited";

        /// <summary>Текст для пользователя по коду ошибки.</summary>
        public static string Describe(string code, string serverMessage)
        {
            // bad_request has no case here, and a null code matches none, so both fall through to
            // the server message.
            switch (code)
            {
                case KeyNotFound: return "Ключ не найден. Проверьте, что он введён без ошибок.";
                case KeyRevoked: return "Ключ отозван. Обратитесь в поддержку PrilaRel.";
                case WrongProduct: return "Этот ключ выдан для другого плагина PrilaRel.";
                case BoundToOtherMachine: return "Ключ уже активирован на другом компьютере. Один ключ действует только на одном компьютере.";
                case TrialUsed: return "Пробный период на этом компьютере уже использован.";
                case RateLimited: return "Слишком много попыток. Повторите через несколько минут.";
            }
            if (!string.IsNullOrEmpty(serverMessage)) return serverMessage;
            return "Сервер лицензий отклонил запрос.";
        }
    }
}
