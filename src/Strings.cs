/*
 * T looks up a key's pair of texts and formats the Russian or the English one, as the Ru flag
 * selects, with the given arguments. Size and Eta turn byte counts and seconds into the short
 * forms that progress lines such as dl.detail take as arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NordeVan
{
    /// <summary>
    /// The launcher's texts, Russian first and English second for every key.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// True selects index 0 of each pair and false selects index 1. Every T call reads this
        /// field afresh, so a change shows only in texts drawn after it.
        /// </summary>
        public static bool Ru = true;

        /// <summary>
        /// Each key holds exactly two texts, Russian first. A new key needs both, with the same
        /// placeholders in each, because either one may be formatted with the same arguments.
        /// </summary>
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "title", new[] { "NordeVan", "NordeVan" } },
            { "welcome", new[] { "Добро пожаловать! Новости появятся здесь, как только лаунчер свяжется с сервером обновлений.",
                                 "Welcome! The news appears here as soon as the launcher reaches the update server." } },
            { "play", new[] { "Играть", "Play" } },
            { "check", new[] { "Проверить файлы", "Check files" } },
            { "site", new[] { "Сайт", "Site" } },
            { "acc.title", new[] { "Аккаунт", "Account" } },
            { "acc.login", new[] { "Логин", "Login" } },
            { "acc.password", new[] { "Пароль", "Password" } },
            { "acc.remember", new[] { "Запомнить пароль", "Remember password" } },
            { "acc.hint", new[] { "Пароль хранится в зашифрованном виде только на этом компьютере.",
                                  "The password is kept encrypted on this computer only." } },
            { "acc.remove", new[] { "Забыть", "Forget" } },
            { "acc.empty", new[] { "Нет сохранённых аккаунтов", "No saved accounts" } },
            { "st.manifest", new[] { "Получение списка файлов…", "Fetching the file list…" } },
            { "st.self", new[] { "Обновление лаунчера…", "Updating the launcher…" } },
            { "st.scan", new[] { "Проверка файлов… {0}%", "Checking files… {0}%" } },
            { "st.wait", new[] { "Закройте игру: файлы ждут обновления", "Close the game: files are waiting to be updated" } },
            { "scan.files", new[] { "Файлов к обновлению: {0}", "Files to update: {0}" } },
            { "st.download", new[] { "Загрузка… {0}%", "Downloading… {0}%" } },
            { "dl.detail", new[] { "{0} из {1}   ·   {2}/с   ·   осталось {3}", "{0} of {1}   ·   {2}/s   ·   {3} left" } },
            { "st.done", new[] { "Игра обновлена", "The game is up to date" } },
            { "st.offline", new[] { "Сервер обновлений недоступен, можно играть с текущими файлами",
                                    "The update server is unreachable, you can play with the current files" } },
            { "st.noexe", new[] { "Сервер обновлений недоступен, а игра не установлена",
                                  "The update server is unreachable and the game is not installed" } },
            { "st.error", new[] { "Ошибка обновления", "The update failed" } },
            { "srv.checking", new[] { "Проверка сервера…", "Checking the server…" } },
            { "srv.unknown", new[] { "Состояние сервера неизвестно", "Server status unknown" } },
            { "srv.online", new[] { "Онлайн", "Online" } },
            { "srv.online.count", new[] { "Онлайн: {0}", "Online: {0}" } },
            { "srv.maintenance", new[] { "Технические работы", "Maintenance" } },
            { "srv.offline", new[] { "Сервер выключен", "Server offline" } },
            { "srv.opens", new[] { ", открытие {0}", ", opens {0}" } },
            { "ask.admin", new[] { "Нет прав на запись в папку игры:\n{0}\n\nПерезапустить лаунчер от имени администратора?",
                                   "There is no write access to the game folder:\n{0}\n\nRestart the launcher as administrator?" } },
            { "ask.cancel", new[] { "Загрузка ещё идёт. Прервать её и выйти?", "A download is still running. Cancel it and quit?" } },
            { "ask.forget", new[] { "Забыть аккаунт {0}?", "Forget the account {0}?" } },
            { "ask.unreachable", new[] { "Сервер авторизации не отвечает. Всё равно запустить игру?",
                                         "The login server does not answer. Start the game anyway?" } },
            { "chk.progress", new[] { "Проверка аккаунта {0}…", "Checking the account {0}…" } },
            { "chk.unreachable", new[] { "Сервер авторизации недоступен", "The login server is unreachable" } },
            { "chk.wrong", new[] { "Неверный логин или пароль", "Wrong login or password" } },
            { "chk.blocked", new[] { "Аккаунт заблокирован", "This account is blocked" } },
            { "chk.ip", new[] { "Вход с этого IP-адреса запрещён", "Logins from this IP address are restricted" } },
            { "chk.attempts", new[] { "Слишком много попыток входа, попробуйте позже", "Too many login attempts, try again later" } },
            { "chk.error", new[] { "Ошибка сервера авторизации", "The login server reported an error" } },
            { "err.start", new[] { "Не удалось запустить игру: {0}", "The game could not be started: {0}" } },
            { "upd.md5", new[] { "Файл {0} загрузился повреждённым", "{0} arrived damaged" } },
            { "upd.access", new[] { "Нет прав на запись в {0}", "No write access to {0}" } },
        };

        /// <summary>
        /// An unknown key throws KeyNotFoundException.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            // Every text goes through string.Format, so a literal brace in a text would have to be
            // doubled, and a placeholder beyond the arguments passed throws FormatException; extra
            // arguments are ignored. For example, T("st.scan", 42) with Ru false gives "Checking
            // files… 42%".
            return string.Format(Texts[key][Ru ? 0 : 1], args);
        }

        /// <summary>A byte count for people, such as "12.3 MB".</summary>
        public static string Size(long bytes)
        {
            // GB is the largest unit, so 5 TB shows as "5120.0 GB".
            string[] units = { "B", "KB", "MB", "GB" };
            double v = bytes;
            int u = 0;
            // The loop divides by 1024 until the value drops below 1024 or the units run out:
            // 12,900,000 bytes become 12597.7 KB, then 12.3 MB.
            for (; v >= 1024 && u < units.Length - 1; u++) v /= 1024;
            // Plain bytes get no decimals, so 512 shows as "512 B", and a negative count stays in
            // bytes. The invariant culture makes the decimal mark a point in any locale.
            return v.ToString(u == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[u];
        }

        /// <summary>Time left as "1:05" or "1:02:05"; a dash when it is not known.</summary>
        public static string Eta(double seconds)
        {
            // NaN stands for an unknown time. An infinite or huge value would reach
            // TimeSpan.FromSeconds, which throws OverflowException.
            if (double.IsNaN(seconds)) return "—";
            // The ceiling rounds up, so 64.2 seconds shows as "1:05" and never as "1:04".
            TimeSpan t = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            // Hours come from TotalHours, so 90000 seconds shows as "25:00:00", and 3725 seconds
            // shows as "1:02:05". Below an hour the minutes are not padded: 65 seconds shows as
            // "1:05".
            return t.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }
    }
}
