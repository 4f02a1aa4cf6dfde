namespace Garvora.Kds.Station;

/// <summary>
/// Texts of the cook overlay and chip at a station: pick a cook, PIN entry, auto sign-out.
/// Placeholders: "{name}" the cook, "{n}" minutes, "{s}" seconds left of a lockout.
/// </summary>
public sealed record KdsCookLabels(
    string PickCook,
    string NeedPin,
    string SetPinHint,
    string AutoSignOut,
    string SignOut,
    string Cancel,
    string EnterPin,
    string IdleMinutes,
    string IdleNever,
    string ChipNone,
    string ChipCook,
    string WrongPin,
    string Locked,
    string ErrorNetwork,
    string Error)
{
    private static readonly KdsCookLabels Ru = new(
        PickCook: "Кто у плиты?",
        NeedPin: "нет ПИН-кода",
        SetPinHint: "ПИН-код повару задаёт менеджер в админке.",
        AutoSignOut: "Автовыход при бездействии",
        SignOut: "Выйти",
        Cancel: "Отмена",
        EnterPin: "{name}, введите ПИН-код",
        IdleMinutes: "{n} мин",
        IdleNever: "Никогда",
        ChipNone: "Повар не выбран",
        ChipCook: "Повар: {name}",
        WrongPin: "Неверный ПИН-код",
        Locked: "Слишком много попыток — подождите {s} с",
        ErrorNetwork: "Нет связи с сервером",
        Error: "Не удалось войти");

    private static readonly KdsCookLabels En = new(
        PickCook: "Who's cooking?",
        NeedPin: "no PIN yet",
        SetPinHint: "A manager sets cooks' PINs in the admin panel.",
        AutoSignOut: "Auto sign-out when idle",
        SignOut: "Sign out",
        Cancel: "Cancel",
        EnterPin: "{name}, enter your PIN",
        IdleMinutes: "{n} min",
        IdleNever: "Never",
        ChipNone: "No cook signed in",
        ChipCook: "Cook: {name}",
        WrongPin: "Wrong PIN",
        Locked: "Too many tries — wait {s} s",
        ErrorNetwork: "No connection to the server",
        Error: "Couldn't sign in");

    /// <summary>The labels for "ru"; English for any other language.</summary>
    public static KdsCookLabels Of(string lang) => lang == "ru" ? Ru : En;
}
