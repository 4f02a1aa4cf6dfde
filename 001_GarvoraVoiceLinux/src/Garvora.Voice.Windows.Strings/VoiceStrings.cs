/*
 * Returns each voice-assistant text from a static property that chooses Russian or English at the
 * moment it is read, so a change of GarvoraLanguage.Current shows on the next access and nothing
 * is cached.
 */
using Garvora.UI.Localization;

namespace Garvora.Voice.Windows.Strings;

/// <summary>The voice assistant's texts in Russian and English, following <see cref="GarvoraLanguage.Current"/>.</summary>
public static class VoiceStrings
{
    /// <summary>
    /// An exact ordinal match on "ru": "RU", "ru-RU" or null all give English, so only that
    /// lower-case code selects Russian.
    /// </summary>
    static string T(string ru, string en) => GarvoraLanguage.Current == "ru" ? ru : en;

    /// <summary>
    /// Each property holds no state of its own; T gets both literals but returns one, so a read
    /// costs a single string comparison.
    /// </summary>
    public static string Title => T("Голосовой помощник", "Voice assistant");
    public static string MicHint => T("Нажмите и говорите", "Tap and speak");
    public static string Listening => T("Слушаю…", "Listening…");
    public static string Processing => T("Обрабатываю…", "Working on it…");
    public static string TypeInstead => T("Ввести текстом", "Type instead");
    public static string Send => T("Отправить", "Send");
    public static string Cancel => T("Отмена", "Cancel");
    public static string Confirm => T("Подтвердить", "Confirm");
    public static string SpeakerOn => T("Озвучка включена", "Speaker on");
    public static string SpeakerOff => T("Озвучка выключена", "Speaker off");
    public static string ChooseDish => T("Какое блюдо?", "Which dish?");
    public static string ChooseLocation => T("Какая точка?", "Which location?");
    public static string NeedPermission => T("Нет доступа к микрофону.", "No access to the microphone.");
    public static string MicUnavailable => T("Микрофон недоступен.", "The microphone is not available.");
    public static string NoSpeech => T("Ничего не слышно. Попробуйте ещё раз.", "Didn't hear anything. Try again.");
    public static string TranscribeFailed => T("Не удалось распознать речь.", "Couldn't recognise the speech.");
    public static string Failed => T("Не получилось. Попробуйте ещё раз.", "That didn't work. Try again.");
}
