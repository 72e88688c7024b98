/*
 * Builds a flat list of drawing nodes for one frame of the app window from a View snapshot,
 * leaving drawing and input handling to whoever consumes the list. Build adds nodes in a fixed
 * order: the full-frame background, the sidebar with navigation and an account badge, the page
 * heading, one page body chosen by v.Page, and finally a bottom banner. The local helpers capture
 * the shared node list, the content column (x, w) and the view, so every helper appends to the
 * same list. Interactive nodes carry an id string such as "nav:servers", "server:{Id}" or "power"
 * plus an enabled flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bratadex.Design;

public static class Scene
{
    /// <summary>
    /// Card is the default fill for Box. Lavender marks primary or selected controls, and
    /// Background is reused as the ink colour on them.
    /// </summary>
    public const string Background = "#0C1019", Sidebar = "#101521", Card = "#171F2D", Border = "#293448", White = "#F1F5FC";
    public const string Muted = "#97A6BD", Lavender = "#C4A7FF", Dark = "#362254", Amber = "#F0C58A";

    /// <summary>
    /// Coordinates are absolute pixels in a width × height frame. Only the background, the sidebar
    /// height, the sidebar badge and the bottom banner depend on height. Every page body uses fixed
    /// y positions whatever the height is.
    /// </summary>
    public static List<Node> Build(View v, float width = 840, float height = 620)
    {
        var n = new List<Node>();
        // The content column starts 30 px right of the sidebar and keeps a 30 px right margin.
        // With the default width of 840, x = 204 and w = 840 - 204 - 30 = 606.
        float sidebar = 174, x = sidebar + 30, w = width - x - 30;
        // Only the exact value "en" selects English. Any other Language value, including "ru" or
        // an unknown code, falls back to Russian.
        string T(string ru, string en) => v.Language == "en" ? en : ru;
        void Box(float x, float y, float w, float h, string fill = Card) => n.Add(new("box", x, y, w, h, "", fill));
        void Text(string text, float x, float y, float w, float h = 24, float size = 14, string ink = White, bool bold = false, string align = "left") => n.Add(new("text", x, y, w, h, text, "", ink, size, "", true, bold, align));
        // The primary flag only picks the colours (lavender fill with dark ink). The node's final
        // flag is always passed as true.
        void Btn(string id, string text, float x, float y, float w, float h = 42, bool enabled = true, bool primary = false) => n.Add(new("button", x, y, w, h, text, primary ? Lavender : Card, primary ? Background : White, 14, id, enabled, true));
        bool Current(Location s) => s.Id == v.ServerId;
        // Draws a 68 px settings row with a right-aligned switch. The switch is lavender when on
        // and border-coloured when off. It is disabled while the view is busy.
        void Toggle(string id, string name, string hint, float y, bool on)
        {
            Box(x, y, w, 68);
            Text(name, x + 18, y + 9, w - 112, 25, 15, White, true);
            Text(hint, x + 18, y + 36, w - 112, 25, 11, Muted);
            n.Add(new("toggle", x + w - 76, y + 18, 56, 32, name, on ? Lavender : Border, Background, 14, id, !v.Busy, on));
        }

        Box(0, 0, width, height, Background);
        n.Add(new("rect", 0, 0, sidebar, height, "", Sidebar, "", 14, "", true));
        Text("Bratadex", 25, 27, 135, 40, 30, Lavender, true);
        Text(T("Stay beyond limits.", "Stay beyond limits."), 25, 75, 142, 24, 12, Muted);
        var navigation = new[]
        {
            ("home", T("Подключение", "Connection")), ("servers", T("Серверы", "Locations")),
            ("account", T("Аккаунт", "Account")), ("settings", T("Настройки", "Settings"))
        };
        // Navigation rows are 52 px apart starting at 132; the current page gets the highlight
        // fill, lavender ink and its selected flag set.
        for (int i = 0; i < navigation.Length; i++)
            n.Add(new("button", 14, 132 + i * 52, 146, 44, navigation[i].Item2, v.Page == navigation[i].Item1 ? "#302144" : Sidebar, v.Page == navigation[i].Item1 ? Lavender : Muted, 14, "nav:" + navigation[i].Item1, true, v.Page == navigation[i].Item1));
        // The account badge is anchored to the bottom of the frame. At height 620, its box spans y
        // = 497 to 561.
        Box(16, height - 123, 142, 64, "#192330");
        n.Add(new("dot", 28, height - 102, 7, 7, "", v.SignedIn ? Lavender : Muted, "", 14));
        Text(v.SignedIn ? T("Вы вошли", "Signed in") : T("Гость", "Guest"), 42, height - 109, 104, 20, 11, White, true);
        Text(v.Access ? T("Доступ активен", "Access active") : T("Личный аккаунт", "Your account"), 28, height - 84, 120, 20, 11, Muted);
        Text("BRATADEX  /  WINDOWS", 24, height - 40, 145, 20, 9, Muted, true);

        // A Page value that matches none of the branches below still gets the "Your connection"
        // heading. Such a page gets no body, because none of the page branches fire.
        string title = v.Page == "servers" ? T("Выберите локацию", "Choose a location") : v.Page == "account" ? (v.SignedIn ? T("Ваш аккаунт", "Your account") : T("Добро пожаловать", "Welcome to Bratadex")) : v.Page == "settings" ? T("Всё под контролем", "Make it yours") : T("Ваше подключение", "Your connection");
        Text(v.Page == "home" ? T("ВАША СЕТЬ. ВАШ РИТМ.", "YOUR NETWORK. YOUR PACE.") : "BRATADEX", x, 28, w, 22, 10, Muted, true);
        Text(title, x, 59, w, 44, 27, White, true);
        // "active" covers the whole connecting-to-disconnecting span. "connected" also needs
        // Confirmed, so a Connected state that is not yet confirmed is still shown as
        // "Connecting…".
        bool active = v.State is "Connecting" or "Connected" or "Disconnecting", connected = v.State == "Connected" && v.Confirmed;
        // A null server list is treated as empty. "current" is only the server whose Id matches
        // ServerId, or null when none matches.
        var servers = v.Servers ?? []; var current = servers.FirstOrDefault(Current);

        if (v.Page == "home")
        {
            Box(x, 123, w, 298);
            // The confirmed connection is checked first. Otherwise an unconfirmed "Connected"
            // falls into the same arm as "Connecting", and any unrecognised state reads as
            // disconnected.
            var state = connected ? T("Подключено", "Connected") : v.State switch { "Connecting" or "Connected" => T("Подключение…", "Connecting…"), "Disconnecting" => T("Отключение…", "Disconnecting…"), "Error" => T("Не удалось подключиться", "Connection needs attention"), _ => T("Отключено", "Disconnected") };
            // Amber is used only for the Error state. Idle and in-progress states stay muted, and
            // only a confirmed connection is lavender.
            var stateColor = connected ? Lavender : v.State == "Error" ? Amber : Muted;
            n.Add(new("dot", x + 22, 143, 7, 7, "", stateColor, "", 14));
            Text(T("СОСТОЯНИЕ VPN", "VPN STATUS"), x + 37, 136, w - 59, 24, 10, Muted, true);
            Text(state, x + 12, 171, w - 24, 38, 25, stateColor, true, "center");
            // && binds tighter than ||, so the button is enabled when not busy and one of three
            // cases holds: a session is active (so it can disconnect), the user is signed out (so
            // it routes to sign-in), or access exists and the selected server is online. For
            // example, a signed-in user with Access but no matching server gets current?.Online =
            // null, which becomes false, so the button is disabled.
            bool primary = !v.Busy && (active || !v.SignedIn || v.Access && (current?.Online ?? false));
            // Signed-out users get the id "signin" instead of "power", so the same button starts
            // sign-in.
            n.Add(new("power", x + w / 2 - 60, 222, 120, 120, "", connected ? Lavender : (active ? "#5B368D" : Dark), connected ? Background : Lavender, 14, v.SignedIn ? "power" : "signin", primary));

            Text(active ? T("Отключить", "Disconnect") : v.SignedIn ? T("Подключить", "Connect") : T("Войти и подключиться", "Sign in to connect"), x + 16, 356, w - 32, 27, 16, White, true, "center");
            Text(connected ? T("Сессия ", "Session ") + v.Duration : active ? T("Проверяем защищённое соединение", "Verifying your secure connection") : v.State == "Error" ? T("Защита трафика не подтверждена", "Traffic protection is unconfirmed") : T("VPN сейчас не защищает ваш трафик", "Your traffic is not protected by VPN"), x + 16, 394, w - 32, 22, 12, Muted, align: "center");
            // The location shortcut is disabled while a session is active or busy. An offline
            // selection keeps its name but gets an " · Offline" suffix.
            n.Add(new("button", x, 434, w, 52, current == null ? T("Серверы пока недоступны", "No servers available yet") : current.Name + " · " + current.Country + (current.Online ? "" : " · Offline"), Card, White, 14, "locations", !active && !v.Busy, true));
            if (v.SignedIn)
            {
                Box(x, 496, w, 57);
                Text(v.SubscriptionStatus == "active" ? $"{v.RemainingDays} " + T("дн. осталось", "days remaining") : v.SubscriptionStatus == "expired" ? T("Подписка истекла", "Subscription expired") : v.SubscriptionStatus == "none" ? T("Нет подписки", "No subscription") : T("Подписка недоступна", "Subscription unavailable"), x + 16, 503, w - 32, 22, 14, v.SubscriptionStatus == "active" ? Lavender : Muted, true);
                // Until is read with .Length, so the view must supply a non-null string. An empty
                // string shows the "Manage in Account" hint instead of a date.
                Text(v.Until.Length > 0 ? T("Окончание: ", "Expires: ") + v.Until : T("Управление в разделе «Аккаунт»", "Manage in Account"), x + 16, 528, w - 32, 20, 11, Muted);
            }
        }
        else if (v.Page == "servers")
        {
            Text(T("Доступные локации для подключения", "Choose where you connect"), x, 109, w - 106, 35, 13, Muted);
            // Refreshing is blocked while busy or while a VPN session is active.
            Btn("refresh", T("Обновить", "Refresh"), x + w - 100, 107, 100, 34, !v.Busy && !active);
            if (servers.Length == 0)
            {
                Box(x, 166, w, 287);
                n.Add(new("globe", x + w / 2 - 25, 202, 50, 50, "", "", Muted, 14));
                Text(T("Серверы пока недоступны", "No servers available yet"), x + 20, 275, w - 40, 34, 20, White, true, "center");
                Text(v.SignedIn ? T("После подключения серверов они появятся в этом списке.", "Once servers are available, you will find them here.") : T("Войдите в аккаунт, чтобы загрузить список серверов.", "Sign in to load the locations available to your account."), x + 42, 322, w - 84, 64, 14, Muted, align: "center");
                if (!v.SignedIn) Btn("signin", T("Войти в аккаунт", "Sign in"), x + w / 2 - 100, 392, 200, 42, !v.Busy, true);
            }
            else
            {
                // Servers are paged four at a time, and ServerPage is clamped to a valid page.
                // With 9 servers the last index is (9 - 1) / 4 = 2, so a ServerPage of 5 shows
                // page 2 and a negative one shows page 0.
                int page = Math.Clamp(v.ServerPage, 0, (servers.Length - 1) / 4);
                // The loop stops at the end of the list. Page 2 of 9 servers draws only
                // servers[8].
                for (int i = 0; i < 4 && page * 4 + i < servers.Length; i++)
                {
                    // Rows start at y = 165 and are 82 px apart, so the fourth row sits at y =
                    // 411.
                    var server = servers[page * 4 + i]; float y = 165 + i * 82;
                    Box(x, y, w, 72, server.Id == v.ServerId ? "#302144" : Card);
                    Text(server.Country, x + 18, y + 10, w - 153, 20, 11, server.Online ? Lavender : Muted, true);
                    Text(server.Name, x + 18, y + 32, w - 153, 27, 16, White, true);
                    // The button is enabled only for an online server while no session is active
                    // and nothing is busy. The selected server's button uses primary colours, and
                    // its row fill was already highlighted above.
                    Btn($"server:{server.Id}", server.Online ? server.Id == v.ServerId ? T("Выбран", "Selected") : T("Выбрать", "Select") : "Offline", x + w - 113, y + 17, 97, 38, server.Online && !active && !v.Busy, server.Id == v.ServerId);
                }
                Text(T("Доступность проверяется автоматически", "Availability is checked automatically"), x, 505, w, 25, 12, Muted);
                // The pager appears only past four servers, and its total uses a rounded-up
                // division. For 9 servers that is (9 + 3) / 4 = 3, so the last page reads "3 / 3"
                // and "→" is disabled there because page equals (9 - 1) / 4.
                if (servers.Length > 4) { Btn("previous", "←", x, 525, 45, 32, page > 0); Text($"{page + 1} / {(servers.Length + 3) / 4}", x + 62, 530, w - 120, 22, 12, Muted); Btn("next", "→", x + w - 45, 525, 45, 32, page < (servers.Length - 1) / 4); }
            }
        }
        else if (v.Page == "account" && !v.SignedIn)
        {
            Text(T("Один аккаунт для сайта и приложения.", "One account for the website and app."), x, 108, w, 30, 14, Muted);
            // CodeLogin picks between the one-time-code form and the password form. Both forms
            // offer an "authmode" button to switch to the other.
            if (v.CodeLogin)
            {
                Text(T("Получите код в личном кабинете на сайте.", "Get a code from your account on the website."), x, 153, w, 35, 14, Muted);
                Btn("website", T("Открыть личный кабинет ↗", "Open my account ↗"), x, 204, w, 44, !v.Busy);
                Text(T("Одноразовый код", "One-time code"), x, 276, w, 25, 14, White);
                // Input nodes pass their prompt as the text and a field key ("code", "username",
                // "password") as the id. They use the default enabled value rather than the Busy
                // check.
                n.Add(new("input", x, 312, w, 50, T("Вставьте код", "Paste code"), Card, "", 14, "code"));
                Btn("login", v.Busy ? T("Входим…", "Signing in…") : T("Войти по коду", "Sign in with code"), x, 388, w, 48, !v.Busy, true);
                Btn("authmode", T("Войти по паролю", "Use password instead"), x, 465, w, 42, !v.Busy);
            }
            else
            {
                Text(T("Почта или логин", "Email or username"), x, 158, w, 25, 14, White);
                n.Add(new("input", x, 194, w, 50, T("Почта или логин", "Email or username"), Card, "", 14, "username"));
                Text(T("Пароль", "Password"), x, 263, w, 25, 14, White);
                n.Add(new("input", x, 299, w, 50, T("Пароль", "Password"), Card, "", 14, "password"));
                Btn("passwordlogin", v.Busy ? T("Входим…", "Signing in…") : T("Войти в Bratadex", "Sign in to Bratadex"), x, 375, w, 48, !v.Busy, true);
                Btn("forgot", T("Забыли пароль?", "Forgot password?"), x, 430, w, 30, !v.Busy);
                Btn("authmode", T("Войти по одноразовому коду", "Use a one-time code"), x, 466, w, 32, !v.Busy);
                Btn("register", T("Создать аккаунт на сайте ↗", "Create an account on the website ↗"), x, 507, w, 42, !v.Busy);
            }
        }
        else if (v.Page == "account")
        {
            Box(x, 133, w, 195);
            Text(T("ВАША ПОДПИСКА", "YOUR SUBSCRIPTION"), x + 22, 151, w - 44, 22, 10, Muted, true);
            Text(v.SubscriptionStatus == "active" ? "Bratadex Premium" : v.SubscriptionStatus == "expired" ? T("Подписка истекла", "Subscription expired") : v.SubscriptionStatus == "none" ? T("Нет активной подписки", "No active subscription") : T("Не удалось загрузить подписку", "Subscription unavailable"), x + 22, 186, w - 44, 36, 22, v.SubscriptionStatus == "active" ? Lavender : Amber, true);
            // For an active subscription the line turns amber when 7 or fewer days remain. For
            // example, RemainingDays = 7 is amber and 8 is muted.
            Text(v.SubscriptionStatus == "active" ? $"{v.RemainingDays} " + T("дн. осталось · Активна", "days remaining · Active") : v.SubscriptionStatus == "expired" ? T("Продлите доступ в личном кабинете", "Extend access in your account") : T("Обновить данные можно через список серверов", "Refresh account data from Locations"), x + 22, 232, w - 44, 26, 14, v.SubscriptionStatus == "active" && v.RemainingDays <= 7 ? Amber : Muted);
            Text(v.Until.Length > 0 ? T("Дата окончания: ", "Expires: ") + v.Until : T("Дата окончания не задана", "No expiration date"), x + 22, 280, w - 44, 27, 13, Muted);
            Btn("subscription", T("Управлять подпиской  ↗", "Manage subscription  ↗"), x, 342, w, 42, !v.Busy);
            Box(x, 404, w, 64);
            Text(v.Device, x + 22, 424, w - 44, 28, 16, White, true);
            Btn("logout", T("Выйти из аккаунта", "Sign out"), x, 485, w, 44, !v.Busy);
        }
        else if (v.Page == "settings")
        {
            // Each Toggle row is 68 px tall and placed 80 px apart, at y = 125 and y = 205,
            // leaving a 12 px gap.
            Toggle("startup", T("Запускать вместе с Windows", "Start with Windows"), T("Открывать Bratadex при входе в систему", "Open Bratadex when you sign in"), 125, v.Startup);
            Toggle("tray", T("Закрывать окно в трей", "Keep running in the tray"), T("Кнопка × скрывает окно без отключения VPN", "The × button hides the window without disconnecting"), 205, v.Tray);
            Box(x, 285, w, 60);
            Text(T("Язык приложения", "App language"), x + 18, 303, w - 180, 29, 15, White, true);
            // The button for the current language is drawn with primary colours. Both buttons are
            // disabled while busy.
            Btn("lang:ru", "RU", x + w - 152, 299, 64, 32, !v.Busy, v.Language == "ru");
            Btn("lang:en", "EN", x + w - 86, 299, 64, 32, !v.Busy, v.Language == "en");
            Box(x, 359, w, 193);
            Text(T("О ПРИЛОЖЕНИИ", "ABOUT"), x + 18, 374, w - 36, 24, 10, Muted, true);
            Text("Bratadex " + v.Version, x + 18, 404, w - 235, 26, 15, White, true);
            // Checking is blocked while busy, while a check is running, and once an update is
            // ready. It stays enabled during "downloading".
            Btn("checkupdate", T("Проверить", "Check for updates"), x + w - 212, 400, 194, 36, !v.Busy && v.UpdateState is not "checking" and not "ready");
            // Any UpdateState that is not listed, including an empty one, shows the startup-check
            // message.
            string updateText = v.UpdateState switch { "checking" => T("Проверяем…", "Checking…"), "current" => T("Установлена актуальная версия", "You are up to date"), "available" => T("Доступна версия ", "Available: ") + v.UpdateVersion, "downloading" => T("Загружаем и проверяем установщик…", "Downloading and verifying installer…"), "ready" => T("Обновление готово к установке", "Update ready to install"), "failed" => T("Не удалось обновить. Можно повторить проверку.", "Update failed or cancelled. Check again to retry."), _ => T("Проверка обновлений при запуске", "Updates are checked at startup") };
            Text(updateText, x + 18, 444, w - 36, 32, 12, Muted);
            Btn("diagnostics", T("Сохранить диагностику", "Save diagnostics"), x + 18, 490, w - 36, 42, !v.Busy);
        }

        // The notice and update banners share the bottom strip, and a non-empty notice always
        // wins.
        if (v.Notice.Length > 0) { Box(x, height - 57, w, 44, "#372E27"); Text(v.Notice, x + 12, height - 51, w - 24, 34, 11, Amber); }
        else if (v.UpdateState is "available" or "ready" or "downloading")
        {
            // The update banner appears only when there is no notice. Its main button has the id
            // "installupdate" once the update is ready and "downloadupdate" otherwise, and it is
            // disabled while the download is in progress.
            Box(x, height - 57, w, 44, Dark);
            Text("Bratadex " + v.UpdateVersion, x + 12, height - 49, w - 258, 28, 12, Lavender, true);
            Btn(v.UpdateState == "ready" ? "installupdate" : "downloadupdate", v.UpdateState == "ready" ? T("Установить", "Install") : T("Загрузить", "Download"), x + w - 237, height - 51, 146, 32, !v.Busy && v.UpdateState != "downloading", true);
            Btn("later", T("Позже", "Later"), x + w - 85, height - 51, 73, 32, !v.Busy);
        }
        // The caller receives the list in the order the nodes were appended: background first and
        // the banner last.
        return n;
    }
}
