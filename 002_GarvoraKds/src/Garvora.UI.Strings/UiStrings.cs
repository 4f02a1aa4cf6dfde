using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>
/// Texts shared with the account and desktop layers, in Russian ("ru") and English (anything else),
/// read from <see cref="GarvoraLanguage.Current"/> on every call.
/// </summary>
public static class UiStrings
{
    private static bool Ru => GarvoraLanguage.Current == "ru";

    public static string StaffNoLocations => Ru
        ? "У аккаунта пока нет точек — добавьте точку в админке."
        : "This account has no locations yet — add one in the admin panel.";
    public static string StaffLocationsFailed => Ru
        ? "Не удалось загрузить точки — проверьте подключение."
        : "Couldn't load the locations — check the connection.";
    public static string Close => Ru ? "Закрыть" : "Close";
}
