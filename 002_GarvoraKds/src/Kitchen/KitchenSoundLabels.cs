/*
 * Holds the sound-settings texts of one language in an immutable record; both instances are built
 * once, and Of returns one of them by an exact, case-sensitive match on "ru", so "RU" or "ru-RU"
 * get English.
 */
namespace Garvora.Kds.Kitchen;

/// <summary>Texts of the kitchen sound settings: chimes, repeat mode and volume.</summary>
public sealed record KitchenSoundLabels(
    string Title,
    string NewChime,
    string LateAlert,
    string Repeat,
    string RingOnce,
    string RingContinuous,
    string Volume,
    string RepeatHint)
{
    /// <summary>
    /// RepeatHint quotes the RingContinuous label word for word in both sets, so renaming that
    /// label means editing the hint too.
    /// </summary>
    private static readonly KitchenSoundLabels Ru = new(
        Title: "Звук",
        NewChime: "Сигнал нового заказа",
        LateAlert: "Сигнал опоздания",
        Repeat: "Повтор",
        RingOnce: "Один раз",
        RingContinuous: "Пока не начнут",
        Volume: "Громкость",
        RepeatHint: "«Пока не начнут» — сигнал звучит, пока новый заказ не взят в работу.");

    private static readonly KitchenSoundLabels En = new(
        Title: "Sound",
        NewChime: "New order chime",
        LateAlert: "Late alert",
        Repeat: "Repeat",
        RingOnce: "Once",
        RingContinuous: "Until started",
        Volume: "Volume",
        RepeatHint: "“Until started” keeps ringing until someone starts the new order.");

    /// <summary>The labels for "ru"; English for any other language.</summary>
    public static KitchenSoundLabels Of(string lang) => lang == "ru" ? Ru : En;
}
