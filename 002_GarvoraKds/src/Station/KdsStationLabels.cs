/*
 * Keeps every station-screen text of one language in one record, which Of picks by an exact match
 * on "ru". Unlike KdsStrings, which reads the language on every access, this gives a caller a
 * fixed set, so after a language change Of has to be called again. The {place} and {code} tokens
 * are plain characters because the strings carry no $ prefix, so whatever shows these texts has to
 * replace the tokens itself.
 */
namespace Garvora.Kds.Station;

/// <summary>
/// Texts of the station screen and chip: this terminal registered as a kitchen station for a
/// location. "{place}" is the location's name, "{code}" a backend error code.
/// </summary>
public sealed record KdsStationLabels(
    string Title,
    string Prepare,
    string SignIn,
    string Close,
    string HandoffSignIn,
    string NotPrepared,
    string PrepareHint,
    string Active,
    string Revoked,
    string Refused,
    string ErrorNetwork,
    string ErrorKeyStore,
    string ErrorForbidden,
    string Error)
{
    /// <summary>
    /// Only Active holds {place} and only Error holds {code}; the other texts contain no tokens, so
    /// a replacement applied to them changes nothing.
    /// </summary>
    private static readonly KdsStationLabels Ru = new(
        Title: "Станция кухни",
        Prepare: "Подготовить станцию",
        SignIn: "Войти",
        Close: "Закрыть",
        HandoffSignIn: "Чтобы выдавать заказы на этой станции, войдите в аккаунт.",
        NotPrepared: "Этот экран ещё не подготовлен как станция кухни.",
        PrepareHint: "Владелец или менеджер входит в аккаунт и нажимает «Подготовить станцию» — после этого доска работает без входа.",
        Active: "Станция работает: {place}",
        Revoked: "Станция отозвана в админке — доска остановлена.",
        Refused: "Сервер отклонил станцию — подготовьте её заново.",
        ErrorNetwork: "Нет связи с сервером — попробуйте позже.",
        ErrorKeyStore: "Хранилище ключей недоступно на этом компьютере.",
        ErrorForbidden: "Недостаточно прав, чтобы подготовить станцию.",
        Error: "Не удалось подготовить станцию ({code}).");

    /// <summary>
    /// The English set has to keep the same tokens as the Russian one; without {place} in Active,
    /// the location name would be silently left out.
    /// </summary>
    private static readonly KdsStationLabels En = new(
        Title: "Kitchen station",
        Prepare: "Prepare station",
        SignIn: "Sign in",
        Close: "Close",
        HandoffSignIn: "Sign in to hand off orders at this station.",
        NotPrepared: "This screen isn't set up as a kitchen station yet.",
        PrepareHint: "An owner or manager signs in and presses “Prepare station” — after that the board runs without anyone signed in.",
        Active: "Station running: {place}",
        Revoked: "The station was revoked in the admin panel — the board has stopped.",
        Refused: "The server refused this station — prepare it again.",
        ErrorNetwork: "No connection to the server — try again later.",
        ErrorKeyStore: "The key store isn't available on this computer.",
        ErrorForbidden: "You're not allowed to prepare a station.",
        Error: "Couldn't prepare the station ({code}).");

    /// <summary>The labels for "ru"; English for any other language.</summary>
    public static KdsStationLabels Of(string lang) => lang == "ru" ? Ru : En;
}
