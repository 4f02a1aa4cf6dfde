using Avalonia.Controls;

namespace Garvora.Kds.Ui;

/// <summary>
/// Callers show the returned root in place of the content they passed.
/// </summary>
public interface IKdsVoiceAttach
{
    /// <summary>Оборачивает экранное тело в слой с шитом пауз/шагов; возвращает корень.</summary>
    Control Attach(Control content);

    void SetAvailable(bool available);
}
