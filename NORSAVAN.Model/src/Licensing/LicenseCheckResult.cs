/*
 * Carries one license check outcome: a status string, an offline flag and the dates that matter
 * for it. Allowed is true only for the statuses success and expiring. Message maps each status to
 * the Russian text shown to the user, and returns null when there is nothing to say.
 */
using System;

namespace NORSAVAN.Model.Licensing
{
    public sealed class LicenseCheckResult
    {
        public string Status { get; set; }
        /// <summary>
        /// Expiring still permits work, while every other status, including null, blocks it.
        /// </summary>
        public bool Allowed => Status == "success" || Status == "expiring";
        public bool IsOffline { get; set; }
        public DateTime? LastOnlineDate { get; set; }
        public DateTime? LastRunDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        /// <summary>
        /// Set by the subscription manager to the earlier of the expiration date and the ninth day
        /// after the last online check.
        /// </summary>
        public DateTime? OfflineThroughDate { get; set; }

        public string Message
        {
            get
            {
                // Statuses not listed here, such as the server-error status the subscription
                // manager produces, fall through to the generic message about failing to process
                // the server response.
                switch (Status)
                {
                    case "success":
                    // Permitted results carry no message, so the caller has nothing to display.
                    case "expiring": return null;
                    case "checking": return "Проверка лицензии на сервере…";
                    case "date-error":
                        return "Проблема с системной датой. Проверьте дату Windows и повторите запуск.";
                    case "expired":
                        return "Срок действия подписки закончился. Продлите подписку и повторите проверку.";
                    case "online-required":
                        return "Для проверки лицензии требуется подключение к серверу.";
                    case "authentication-required": return "Войдите в аккаунт для проверки лицензии.";
                    case "authentication-error": return "Неверная комбинация логина и пароля.";
                    case "computer-blocked":
                        return "Работа с этого компьютера заблокирована в личном кабинете.";
                    case "computer-limit":
                        return "Превышено допустимое количество компьютеров. Проверьте список ПК в личном кабинете.";
                    case "trial-unavailable":
                        return "Пробная лицензия уже использована на этом компьютере.";
                    case "not-licensed": return "Для этого приложения нет доступной подписки.";
                    case "server-date-unavailable":
                        return "Сервер не передал дату проверки. Повторите проверку лицензии или обратитесь в поддержку.";
                    case "storage-error":
                        return "Не удалось сохранить сведения о лицензии в профиле Windows.";
                    // A cancelled check is silent like a permitted one, although Allowed is false
                    // for it.
                    case "cancelled": return null;
                    case "computer-id-unavailable": return "Не удалось определить идентификатор компьютера.";
                    case "invalid-arguments": return "Не указан код приложения.";
                    default: return "Не удалось обработать ответ сервера лицензирования. Повторите проверку или обратитесь в поддержку.";
                }
            }
        }
    }
}
