using Avalonia;
using Avalonia.Automation;

namespace Garvora.UI.Controls;

/// <summary>
/// Chainable setters for what tests and screen readers find a control by: its automation id
/// (the test id) and its accessible name.
/// </summary>
public static class TestIdExtensions
{
    public static T TestId<T>(this T el, string id) where T : StyledElement
    {
        AutomationProperties.SetAutomationId(el, id);
        return el;
    }

    public static T A11yName<T>(this T el, string name) where T : StyledElement
    {
        AutomationProperties.SetName(el, name);
        return el;
    }

    /// <summary>Runs <paramref name="set"/> on the element and returns it, to finish a builder chain.</summary>
    public static T With<T>(this T el, Action<T> set)
    {
        set(el);
        return el;
    }
}
