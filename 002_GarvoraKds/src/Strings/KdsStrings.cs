/*
 * Returns every kitchen-display text as a static member that chooses Russian or English at the
 * moment it is read, from an exact match of GarvoraLanguage.Current against "ru". Texts that embed
 * a value take it as an argument and insert it unchanged. Counts are the exception: they go
 * through N, which formats them the same in any culture, and through Plural, which picks the word
 * form for that count in the current language. Nothing is cached and the language value is the
 * only shared state, so the members can be read in any order.
 */
using System.Globalization;
using Garvora.UI.Localization;

namespace Garvora.Kds.Strings;

/// <summary>
/// Every text the kitchen display shows, in Russian ("ru") and English (anything else).
/// Each member reads <see cref="GarvoraLanguage.Current"/> on every call, so a language switch
/// shows on the next render without rebuilding anything.
/// </summary>
public static class KdsStrings
{
    // Read per call on purpose: a cached value would pin the language chosen at first use.
    private static bool Ru => GarvoraLanguage.Current == "ru";

    /// <summary>
    /// The invariant culture keeps the thread's culture settings out of the digits of every int
    /// these texts embed; N(12) gives "12".
    /// </summary>
    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The word form for a count: Russian has one/few/many (1 заказ, 2 заказа, 5 заказов, 11 заказов,
    /// 21 заказ); English has one/other, so <paramref name="few"/> and <paramref name="many"/> are
    /// the same plural there.
    /// </summary>
    private static string Plural(int n, string one, string few, string many)
    {
        // Both remainders come from the absolute value, so a negative count takes the same form as
        // its positive; for n = 112, m100 = 12 and m10 = 2.
        int m100 = Math.Abs(n) % 100, m10 = m100 % 10;
        // English needs only one/other: exactly 1 or -1 is singular and every other count, 0 and
        // 21 included, takes many, so few is never used here; 0 gives "0 items" and 21 gives "21
        // items".
        if (!Ru) return Math.Abs(n) == 1 ? one : many;
        // Russian 11 to 14, and likewise 111 to 114, end in 1 to 4 but take many, so 12 gives "12
        // заказов" and InfoRailMoreLate(12) gives "12 опаздывают"; 112 lands here through m100 =
        // 12.
        if (m100 is >= 11 and <= 14) return many;
        // Otherwise the last digit decides: 1, 21 or 101 take one, 2 to 4 or 22 to 24 take few,
        // and 0 or 5 to 9 take many; in Russian ItemsMore(3) gives "+ ещё 3 позиции",
        // InfoRailMore(25) gives "Ещё 25 заказов ниже" and InfoRailMoreLate(1) gives "1
        // опаздывает".
        return m10 == 1 ? one : m10 is >= 2 and <= 4 ? few : many;
    }

    // ─── App, shell, desktop ────────────────────────────────────────────────
    public static string AppTitle => "Garvora KDS";
    /// <summary>
    /// Ru is evaluated again on every read, so a text that a caller reads once and stores keeps the
    /// language it was read in.
    /// </summary>
    public static string AutostartChannelName => Ru ? "Автозапуск" : "Autostart";
    /// <summary>
    /// The app name is written into this text literally, so it matches AppTitle only as long as
    /// both are edited together.
    /// </summary>
    public static string AutostartNotificationText => Ru
        ? "Garvora KDS будет запускаться сам при входе в систему."
        : "Garvora KDS will start on its own when you log in.";
    public static string Settings => Ru ? "Настройки" : "Settings";
    public static string SoundOn => Ru ? "Звук включён" : "Sound on";
    public static string SoundOff => Ru ? "Звук выключен" : "Sound off";
    public static string SignOut => Ru ? "Выйти" : "Sign out";
    public static string SignOutConfirm => Ru ? "Выйти с этого экрана?" : "Sign out of this screen?";
    public static string SignInHint => Ru ? "Войдите, чтобы видеть заказы кухни." : "Sign in to see the kitchen's orders.";
    public static string SignInFailed => Ru ? "Войти не удалось. Попробуйте ещё раз." : "Sign-in didn't go through. Try again.";
    public static string SignOutConfirmHint => Ru
        ? "Доска остановится, а сохранённые на экране заказы будут удалены."
        : "The board stops and the orders kept on this screen are cleared.";
    public static string Cancel => Ru ? "Отмена" : "Cancel";
    public static string Retry => Ru ? "Повторить" : "Retry";
    /// <summary>
    /// The ellipsis is the single … character in both languages, as in Connecting, not three
    /// separate dots.
    /// </summary>
    public static string Loading => Ru ? "Загрузка…" : "Loading…";
    /// <summary>
    /// An abbreviation, so it needs no Plural form: the same "мин" or "min" follows 1 or 25.
    /// </summary>
    public static string MinutesSuffix => Ru ? "мин" : "min";

    // ─── Mode picker ────────────────────────────────────────────────────────
    public static string ModePickerTitle => Ru ? "Выберите режим этого экрана" : "Choose how this screen is used";
    public static string ModeKitchen => Ru ? "Кухня" : "Kitchen";
    public static string ModeKitchenDesc => Ru
        ? "Повара видят заказы своих станций и отмечают готовые блюда."
        : "Cooks see their stations' tickets and mark dishes as they're done.";
    public static string ModeExpo => Ru ? "Выдача" : "Expo";
    public static string ModeExpoDesc => Ru
        ? "Готовые заказы передаются в зал, гостям и курьерам."
        : "Ready orders are handed to the floor, guests and couriers.";

    // ─── Connection, banners, empty and error views ─────────────────────────
    public static string Connected => Ru ? "В сети" : "Online";
    public static string Connecting => Ru ? "Подключение…" : "Connecting…";
    public static string AuthFailed => Ru ? "Нужен повторный вход" : "Sign-in needed";
    public static string Disconnected => Ru ? "Нет связи" : "Offline";
    public static string AllLocations => Ru ? "Все точки" : "All locations";
    public static string LoadError => Ru ? "Не удалось загрузить заказы" : "Couldn't load orders";
    public static string LoadErrorHint => Ru
        ? "Проверьте подключение к сети — доска повторит попытку сама."
        : "Check the network connection — the board keeps retrying on its own.";
    /// <summary>
    /// age is inserted as given, with no N or Plural, so the caller must supply a duration already
    /// in the current language; Russian with an English "5 min" would give "Данные не обновлялись 5
    /// min".
    /// </summary>
    public static string StaleData(string age) => Ru ? $"Данные не обновлялись {age}" : $"No updates for {age}";
    public static string EmptyRail => Ru ? "Заказов нет" : "No orders";
    public static string EmptyRailHint => Ru ? "Новые заказы появятся здесь сами." : "New orders show up here on their own.";
    public static string ErrorNetwork => Ru ? "Нет связи с сервером" : "No connection to the server";
    public static string SaveError => Ru ? "Не удалось сохранить — попробуйте ещё раз" : "Couldn't save — please try again";
    /// <summary>
    /// Unlike SaveError, this text says the change is kept on this screen and only the server's
    /// acknowledgement is missing.
    /// </summary>
    public static string SaveNotConfirmed => Ru
        ? "Сохранено на экране, сервер ещё не подтвердил"
        : "Saved on this screen, not yet confirmed by the server";
    public static string DeletedItem => Ru ? "Удалённая позиция" : "Deleted item";
    public static string HandedOverToast => Ru ? "Заказ выдан" : "Order handed over";
    public static string UnknownStationPreset => Ru ? "Неизвестный набор станций" : "Unknown station preset";

    // ─── Station sets and schedules ─────────────────────────────────────────
    /// <summary>Short weekday names, space-separated, Monday first (ISO order).</summary>
    public static string ScheduleDays => Ru ? "Пн Вт Ср Чт Пт Сб Вс" : "Mon Tue Wed Thu Fri Sat Sun";
    /// <summary>
    /// Lower-case in both languages, unlike the labels around it, so it fits mid-sentence, for
    /// instance as the schedule in StationClosedSchedule.
    /// </summary>
    public static string ScheduleEveryDay => Ru ? "ежедневно" : "every day";
    /// <summary>
    /// schedule is inserted verbatim; in Russian, StationClosedSchedule("ежедневно") gives "Станция
    /// закрыта — часы работы: ежедневно".
    /// </summary>
    public static string StationClosedSchedule(string schedule) => Ru
        ? $"Станция закрыта — часы работы: {schedule}"
        : $"Station closed — open hours: {schedule}";
    /// <summary>An empty name (no active set) leaves the set out of the sentence.</summary>
    public static string StationClosedSet(string setName) => string.IsNullOrWhiteSpace(setName)
        ? (Ru ? "Станция сейчас закрыта" : "Station is closed now")
        : (Ru ? $"Набор станций «{setName}» сейчас закрыт" : $"Station set “{setName}” is closed now");
    public static string StationClosedTail => Ru
        ? "Заказы появятся, когда станция откроется."
        : "Tickets will show up when the station opens.";
    /// <summary>
    /// Unlike StationClosedSet, this member treats an empty or blank name like any other, so ""
    /// gives "Set: " with nothing after it.
    /// </summary>
    public static string StationSetChip(string setName) => Ru ? $"Набор: {setName}" : $"Set: {setName}";
    /// <summary>
    /// Same words as AllStations, but a separate member, so editing one leaves the other unchanged.
    /// </summary>
    public static string WinStationSetAll => Ru ? "Все станции" : "All stations";
    public static string WinStationSetTitle => Ru ? "Выберите набор станций" : "Choose a station set";
    /// <summary>
    /// names arrives as one string, and the caller chooses the separator; "Grill, Bar" gives
    /// "Closed right now: Grill, Bar".
    /// </summary>
    public static string WinStationSetClosed(string names) => Ru ? $"Сейчас закрыты: {names}" : $"Closed right now: {names}";
    public static string WinStationSetHint => Ru
        ? "Набор определяет, заказы каких станций видны на этом экране."
        : "The set decides which stations' tickets this screen shows.";

    // ─── Toolbar and panels ─────────────────────────────────────────────────
    public static string Stations => Ru ? "Станции" : "Stations";
    public static string StationsHint => Ru
        ? "Выберите станции для этого экрана; если ничего не выбрано, видны все."
        : "Pick the stations this screen shows; with none picked, all are shown.";
    public static string AllStations => Ru ? "Все станции" : "All stations";
    public static string PresetsTitle => Ru ? "Наборы" : "Presets";
    public static string PresetUnlock => Ru ? "Разблокировать" : "Unlock";
    public static string PresetLockedHint => Ru
        ? "Экран закреплён за набором станций. Разблокируйте, чтобы выбрать другие."
        : "This screen is locked to a station preset. Unlock it to pick other stations.";
    public static string AllDay => Ru ? "Сводка" : "All day";
    public static string AllDayEmpty => Ru ? "Сейчас готовить нечего" : "Nothing to cook right now";
    /// <summary>
    /// Recall, the panel, and RecallAction share the English word "Recall" but differ in Russian
    /// ("Отданные" and "Вернуть"), so they cannot be merged into one member.
    /// </summary>
    public static string Recall => Ru ? "Отданные" : "Recall";
    public static string RecallEmpty => Ru ? "Отданных заказов пока нет" : "No bumped orders yet";
    public static string RecallAction => Ru ? "Вернуть" : "Recall";
    /// <summary>
    /// Carries no time of its own, and neither does ReadyAgo, so any elapsed time has to be shown
    /// next to it.
    /// </summary>
    public static string BumpedAgo => Ru ? "Отдан" : "Bumped";
    public static string AppearanceFromAdmin => Ru
        ? "Вид карточек и цвета настраиваются в админке."
        : "Card layout and colours are set in the admin panel.";
    public static string WarnAfter => Ru ? "Предупреждать через" : "Warn after";
    public static string LateAfter => Ru ? "Опоздание через" : "Late after";
    public static string FromAccount => Ru ? "Как в аккаунте" : "From account";
    public static string HideDoneItems => Ru ? "Скрывать готовые позиции" : "Hide finished items";
    public static string KioskMode => Ru ? "Режим киоска" : "Kiosk mode";
    public static string KioskModeHint => Ru ? "Во весь экран, без рамки окна." : "Full screen, without the window frame.";
    public static string Brightness => Ru ? "Яркость" : "Brightness";
    public static string BrightnessSystem => Ru ? "Системная" : "System";

    // ─── Stop list ──────────────────────────────────────────────────────────
    public static string StopList => Ru ? "Стоп-лист" : "Stop list";
    public static string StopListSearch => Ru ? "Поиск блюда" : "Search dishes";
    public static string StopListNoLocation => Ru
        ? "Выберите точку, чтобы изменить её стоп-лист."
        : "Pick a location to edit its stop list.";
    public static string StopListHint => Ru
        ? "Поставьте блюдо на стоп, когда оно закончилось, и верните в продажу, когда появится."
        : "Stop a dish when it runs out and put it back on sale when it's in stock again.";
    /// <summary>
    /// StopListReadOnly covers a role that may not edit at all, while StopListManagerOnly covers a
    /// single entry that only a manager may lift.
    /// </summary>
    public static string StopListReadOnly => Ru
        ? "Только просмотр — менять стоп-лист вашей роли нельзя."
        : "View only — your role can't change the stop list.";
    public static string StopListOutNow => Ru ? "Сейчас на стопе" : "Out now";
    public static string StopListOutNowEmpty => Ru ? "На стопе ничего нет" : "Nothing is out";
    public static string StopListInSale => Ru ? "В продаже" : "On sale";
    public static string StopListNothing => Ru ? "Ничего не найдено" : "Nothing found";
    public static string StopListManagerOnly => Ru ? "Снять может только менеджер" : "Only a manager can lift this";
    /// <summary>
    /// Same Russian "Вернуть" as RecallAction but different English, so the two stay separate
    /// members.
    /// </summary>
    public static string StopListRestore => Ru ? "Вернуть" : "Back on sale";
    public static string StopListStop => Ru ? "На стоп" : "Stop";

    // ─── Bump, undo, voids, pins ────────────────────────────────────────────
    public static string StartAll => Ru ? "Начать все" : "Start all";
    /// <summary>
    /// The Russian "Готово" is the same word as ItemReady, while the English texts differ ("Bump"
    /// and "Ready"), so the button and the item state stay separate members.
    /// </summary>
    public static string BumpTicket => Ru ? "Готово" : "Bump";
    /// <summary>
    /// headerNo is inserted as given, with no N, so it may carry letters or a prefix;
    /// BumpConfirm("42") in English gives "Bump order 42?".
    /// </summary>
    public static string BumpConfirm(string headerNo) => Ru ? $"Отдать заказ {headerNo}?" : $"Bump order {headerNo}?";
    public static string BumpConfirmHint => Ru
        ? "Заказ уйдёт с доски; вернуть его можно из «Отданных»."
        : "The ticket leaves the board; you can bring it back from Recall.";
    /// <summary>
    /// BumpedToast("42") in Russian gives "Заказ 42 отдан".
    /// </summary>
    public static string BumpedToast(string headerNo) => Ru ? $"Заказ {headerNo} отдан" : $"Order {headerNo} bumped";
    public static string BumpUndo => Ru ? "Отменить" : "Undo";
    /// <summary>
    /// Two titles, one for a whole order cancelled and one for some lines removed; VoidAck has one
    /// wording that serves either.
    /// </summary>
    public static string VoidOrderTitle => Ru ? "Заказ отменён" : "Order cancelled";
    public static string VoidLinesTitle => Ru ? "Позиции убраны из заказа" : "Items removed from the order";
    public static string VoidAck => Ru ? "Понятно" : "Got it";
    public static string WinPinnedBump => Ru
        ? "Заказ закреплён — открепите его в меню ⋯, чтобы отдать."
        : "This ticket is pinned — unpin it from the ⋯ menu to bump it.";

    // ─── Ticket card ────────────────────────────────────────────────────────
    public static string NoTable => Ru ? "Без стола" : "No table";
    public static string NotConfirmed => Ru ? "Ждёт подтверждения" : "Awaiting confirmation";
    public static string NoteLabel => Ru ? "Комментарий" : "Note";
    public static string RushBadge => Ru ? "Срочно" : "Rush";
    public static string AddOnBadge => Ru ? "Дозаказ" : "Added";
    public static string PrepAhead => Ru ? "Заготовка" : "Prep ahead";
    /// <summary>A line waiting for its course; without a course number just "held".</summary>
    public static string HeldCourse(int? course) => course is { } n
        ? (Ru ? $"Курс {N(n)} ждёт" : $"Course {N(n)} on hold")
        : (Ru ? "Ждёт" : "On hold");
    /// <summary>
    /// Starts lower-case, as a fragment that follows other text; clock is inserted as given, so
    /// "14:05" gives "to kitchen at 14:05".
    /// </summary>
    public static string ToKitchenAt(string clock) => Ru ? $"на кухню в {clock}" : $"to kitchen at {clock}";
    /// <summary>
    /// Unlike ToKitchenAt, this text opens with a capital and stands alone as a badge; it takes the
    /// same kind of preformatted clock string.
    /// </summary>
    public static string ReprintBadge(string clock) => Ru ? $"Перепечатан {clock}" : $"Reprinted {clock}";
    public static string OrderTypeDelivery => Ru ? "Доставка" : "Delivery";
    public static string OrderTypePickup => Ru ? "Самовывоз" : "Pickup";
    public static string OrderTypeDineIn => Ru ? "В зале" : "Dine-in";
    public static string ItemQueued => Ru ? "В очереди" : "Queued";
    public static string ItemPreparing => Ru ? "Готовится" : "Cooking";
    public static string ItemReady => Ru ? "Готово" : "Ready";
    public static string ItemCancelled => Ru ? "Отменено" : "Cancelled";
    /// <summary>
    /// A bare noun; the table number is not part of it.
    /// </summary>
    public static string InfoTableWord => Ru ? "Стол" : "Table";
    public static string InfoStaffNote => Ru ? "Для персонала" : "For staff";
    public static string InfoNoAlcohol => Ru ? "Без алкоголя" : "No alcohol";
    public static string InfoAllergyBand => Ru ? "Аллергия гостя" : "Guest allergy";
    public static string InfoAllergyBadge => Ru ? "У гостя аллергия" : "The guest has an allergy";
    public static string InfoAllergyContains => Ru ? "Содержит" : "Contains";
    /// <summary>
    /// Wraps the note in each language's quotation marks, «» in Russian and “” in English, without
    /// escaping, so "nuts" gives “nuts” and quotes inside the note show nested.
    /// </summary>
    public static string InfoAllergyNoteQuoted(string note) => Ru ? $"«{note}»" : $"“{note}”";
    public static string InfoPinned => Ru ? "Закреплён" : "Pinned";
    public static string InfoChannelKiosk => Ru ? "Киоск" : "Kiosk";
    public static string InfoChannelWeb => Ru ? "Сайт" : "Website";
    public static string InfoChannelQr => Ru ? "QR-меню" : "QR menu";
    public static string InfoChannelPhone => Ru ? "Телефон" : "Phone";
    public static string InfoChannelMarketplace => Ru ? "Агрегатор" : "Marketplace";
    /// <summary>
    /// A bare noun, like InfoTableWord; InfoCourseFolded("Course 2", 3) gives "Course 2 · 3 items",
    /// and in Russian a count of 5 ends in "5 позиций".
    /// </summary>
    public static string InfoCourseWord => Ru ? "Курс" : "Course";
    /// <summary>A folded course: its label and how many lines it hides.</summary>
    public static string InfoCourseFolded(string courseLine, int count) =>
        $"{courseLine} · {N(count)} " + (Ru ? Plural(count, "позиция", "позиции", "позиций") : Plural(count, "item", "items", "items"));
    public static string InfoCourseFire => Ru ? "Запустить" : "Fire";
    public static string InfoRushOn => Ru ? "Сделать срочным" : "Mark as rush";
    public static string InfoRushOff => Ru ? "Снять срочность" : "Remove rush";
    public static string InfoPinOn => Ru ? "Закрепить" : "Pin";
    public static string InfoPinOff => Ru ? "Открепить" : "Unpin";
    /// <summary>
    /// InfoPriorityBadge needs no language check: "P" plus N(priority) is the same in both
    /// languages, so 2 gives "P2".
    /// </summary>
    public static string InfoPriorityCycle => Ru ? "Сменить приоритет" : "Change priority";
    /// <summary>Same "P{n}" as the card's priority badge, so the menu and the card match.</summary>
    public static string InfoPriorityBadge(int priority) => "P" + N(priority);
    public static string InfoReprintRunner => Ru ? "Перепечатать бегунок" : "Reprint runner ticket";
    public static string InfoTicketMenu => Ru ? "Действия с заказом" : "Ticket actions";
    /// <summary>Cards below the fold of the rail.</summary>
    public static string InfoRailMore(int hidden) => Ru
        ? $"Ещё {N(hidden)} {Plural(hidden, "заказ", "заказа", "заказов")} ниже"
        : $"{N(hidden)} more {Plural(hidden, "order", "orders", "orders")} below";
    /// <summary>How many of the hidden cards are late.</summary>
    public static string InfoRailMoreLate(int late) => Ru
        ? $"{N(late)} {Plural(late, "опаздывает", "опаздывают", "опаздывают")}"
        : $"{N(late)} late";
    public static string InfoSchemeNotice => Ru
        ? "Администратор изменил схему кухни для этого экрана."
        : "The admin changed the kitchen layout for this screen.";
    /// <summary>
    /// Same words as VoidAck in both languages, kept as a separate member.
    /// </summary>
    public static string InfoSchemeDismiss => Ru ? "Понятно" : "Got it";
    public static string InfoSchemeRevert => Ru ? "Вернуть как было" : "Undo the change";
    public static string InfoSchemeRevertNoRights => Ru
        ? "Вернуть прежнюю схему может только менеджер в админке."
        : "Only a manager can undo the change, in the admin panel.";

    // ─── Curbside, cutlery ──────────────────────────────────────────────────
    public static string HandoffSpot => Ru ? "Место" : "Spot";
    public static string HandoffCurbside => Ru ? "К машине" : "Curbside";
    public static string HandoffArrived => Ru ? "Гость на месте" : "Guest arrived";
    public static string HandoffNoCutlery => Ru ? "Без приборов" : "No cutlery";

    // ─── Expo ───────────────────────────────────────────────────────────────
    public static string ExpoEmpty => Ru ? "Выдавать нечего" : "Nothing to hand off";
    public static string ExpoEmptyHint => Ru
        ? "Заказы появятся здесь, когда кухня их приготовит."
        : "Orders show up here once the kitchen has finished them.";
    public static string ExpoFilterAll => Ru ? "Все" : "All";
    public static string ChannelOwn => Ru ? "Свой" : "Own";
    public static string ChannelOwnCourier => Ru ? "Свой курьер" : "Own courier";
    /// <summary>
    /// ChannelGlovo and ChannelWolt are the same in both languages and never read Ru, while
    /// ChannelYandexeda does switch.
    /// </summary>
    public static string ChannelGlovo => "Glovo";
    public static string ChannelWolt => "Wolt";
    public static string ChannelYandexeda => Ru ? "Яндекс Еда" : "Yandex Eats";
    public static string HandOffDelivery => Ru ? "Отдать курьеру" : "Hand to courier";
    public static string HandOffPickup => Ru ? "Выдать гостю" : "Hand to guest";
    public static string HandOffHall => Ru ? "Подать в зал" : "Serve to table";
    /// <summary>The rest of an order's composition that doesn't fit on the card.</summary>
    public static string ItemsMore(int extra) => Ru
        ? $"+ ещё {N(extra)} {Plural(extra, "позиция", "позиции", "позиций")}"
        : $"+{N(extra)} more {Plural(extra, "item", "items", "items")}";
    /// <summary>
    /// Ends mid-phrase and carries no time of its own, so a duration has to follow it.
    /// </summary>
    public static string ReadyAgo => Ru ? "Готов уже" : "Ready for";
    public static string CustomerLabel => Ru ? "Гость" : "Customer";
    public static string CourierLabel => Ru ? "Курьер" : "Courier";
    public static string CourierPending => Ru ? "Курьер ещё не назначен" : "No courier assigned yet";
    public static string CourierHere => Ru ? "Курьер на месте" : "Courier is here";
    /// <summary>
    /// EtaArrivesIn and EtaOverdue are lower-case fragments, whereas EtaUnknown is a complete
    /// sentence.
    /// </summary>
    public static string EtaArrivesIn => Ru ? "прибудет через" : "arrives in";
    public static string EtaOverdue => Ru ? "опаздывает" : "running late";
    public static string EtaUnknown => Ru ? "Время прибытия курьера неизвестно" : "Courier arrival time unknown";
    /// <summary>
    /// headerNo is inserted as given; ReturnConfirm("42") in English gives "Send order 42 back to
    /// the kitchen?".
    /// </summary>
    public static string ReturnConfirm(string headerNo) => Ru ? $"Вернуть заказ {headerNo} на кухню?" : $"Send order {headerNo} back to the kitchen?";
    public static string ReturnConfirmHint => Ru
        ? "Заказ снова появится на доске кухни."
        : "The order goes back onto the kitchen board.";
    public static string ReturnToKitchen => Ru ? "Вернуть на кухню" : "Back to kitchen";

    // ─── Returns from couriers (order lifecycle) ────────────────────────────
    public static string LifecycleExpoSectionReturns => Ru ? "Возвраты" : "Returns";
    /// <summary>Who is bringing the order back; null when unknown.</summary>
    public static string LifecycleReturningWith(string? holder) => Ru
        ? $"Возвращает {holder ?? "курьер"}"
        : $"Coming back with {holder ?? "the courier"}";
    /// <summary>
    /// Unlike LifecycleReturningWith, this text names no holder.
    /// </summary>
    public static string LifecycleCancelledReturn => Ru ? "Заказ отменён, пока его везли обратно" : "Order cancelled on its way back";
    public static string LifecycleReasonLabel => Ru ? "Причина" : "Reason";
    public static string LifecycleReasonCustomerUnavailable => Ru ? "Гость недоступен" : "Customer unreachable";
    public static string LifecycleReasonRefused => Ru ? "Гость отказался от заказа" : "Customer refused the order";
    public static string LifecycleReasonCourierIssue => Ru ? "Проблема у курьера" : "Courier problem";
    public static string LifecycleReasonDispatcher => Ru ? "Решение диспетчера" : "Dispatcher's decision";
    /// <summary>
    /// The wording is the same as VoidOrderTitle in both languages.
    /// </summary>
    public static string LifecycleReasonOrderCancelled => Ru ? "Заказ отменён" : "Order cancelled";
    public static string LifecycleReasonOther => Ru ? "Другая причина" : "Other reason";
    /// <summary>
    /// LifecycleRejStale and LifecycleDialogStale both ask for a retry after a change, but the
    /// first speaks of a reassignment and the second of any change to the order.
    /// </summary>
    public static string LifecycleRejStale => Ru
        ? "Заказ уже передан другому курьеру — обновите и повторите."
        : "The order has been reassigned — refresh and try again.";
    public static string LifecycleRejClosed => Ru ? "Заказ уже закрыт." : "The order is already closed.";
    public static string LifecycleRejNoOpenReturn => Ru ? "По этому заказу нет открытого возврата." : "There's no open return for this order.";
    public static string LifecycleSelfReceive => Ru
        ? "Возврат, который везёте вы, должен принять другой сотрудник."
        : "A return you're bringing back must be received by someone else.";
    public static string LifecycleRejForbidden => Ru ? "Недостаточно прав для этого действия." : "You're not allowed to do this.";
    public static string LifecycleRejNoSession => Ru ? "Для этого нужно войти." : "Sign in to do this.";
    public static string LifecycleDialogStale => Ru
        ? "Заказ успел измениться — проверьте его и повторите."
        : "The order changed in the meantime — check it and try again.";
    public static string LifecycleReadError => Ru
        ? "Не удалось проверить результат — проверьте ещё раз."
        : "Couldn't check the outcome — check again.";
    public static string LifecycleRejGeneric => Ru ? "Не удалось выполнить действие." : "The action didn't go through.";
    public static string LifecycleStatePending => Ru ? "Отправляем…" : "Sending…";
    /// <summary>
    /// LifecycleStateUnconfirmed, LifecycleReadError and LifecycleRecheck share the "check again"
    /// wording, so the button label matches the prompts.
    /// </summary>
    public static string LifecycleStateUnconfirmed => Ru
        ? "Сервер не подтвердил приём — проверьте ещё раз."
        : "The server hasn't confirmed it — check again.";
    public static string LifecycleRecheck => Ru ? "Проверить ещё раз" : "Check again";
    public static string LifecycleBtnReceiveReturn => Ru ? "Принять возврат" : "Receive return";
    public static string LifecycleReceiveTitle => Ru ? "Принять возврат?" : "Receive the return?";
    /// <summary>
    /// holder falls back only on null, and here the fallback is capitalised because it opens the
    /// sentence: ("42", null) in English gives "The courier is bringing order 42 back. …". An empty
    /// holder is not null and leaves the name blank.
    /// </summary>
    public static string LifecycleReceiveMessage(string headerNo, string? holder) => Ru
        ? $"{holder ?? "Курьер"} возвращает заказ {headerNo}. Примите его, когда он у вас в руках."
        : $"{holder ?? "The courier"} is bringing order {headerNo} back. Receive it once it's in your hands.";
    /// <summary>
    /// Here the fallback is lower-case because holder sits mid-sentence, as in
    /// LifecycleReturningWith; ("42", null) gives "Order 42 was cancelled and the courier is
    /// bringing it back. …".
    /// </summary>
    public static string LifecycleReceiveMessageCancelled(string headerNo, string? holder) => Ru
        ? $"Заказ {headerNo} отменён, {holder ?? "курьер"} везёт его обратно. Примите его, когда он у вас в руках."
        : $"Order {headerNo} was cancelled and {holder ?? "the courier"} is bringing it back. Receive it once it's in your hands.";

    // ─── Voice ──────────────────────────────────────────────────────────────
    // Words the voice assistant listens for and answers with.
    public static string VoiceOrderWord => Ru ? "заказ" : "order";
    /// <summary>
    /// All the voice words are lower-case and unpunctuated, unlike the display texts.
    /// </summary>
    public static string VoiceOpenOrdersWord => Ru ? "открытые заказы" : "open orders";
    public static string VoiceLateOrdersWord => Ru ? "опаздывающие заказы" : "late orders";
    public static string VoiceEmptyBoardWord => Ru ? "открытых заказов нет" : "no open orders";
    /// <summary>
    /// VoiceQuestions builds a new array on every read, so a caller can change its copy without
    /// affecting the next read; its three entries are in the same order in both languages.
    /// </summary>
    public static string VoiceNotFoundWord => Ru ? "не найден" : "not found";
    // The questions as asked, handed to the recogniser with the words so it hears them whole.
    public static string[] VoiceQuestions => Ru
        ? ["заказ номер", "какие заказы открыты", "какие заказы опаздывают"]
        : ["order number", "what are the open orders", "which orders are late"];
}
