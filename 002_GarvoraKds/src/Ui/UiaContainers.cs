using Avalonia.Automation.Peers;
using Avalonia.Controls;

namespace Garvora.Kds.Ui;

/// <summary>
/// Пир контейнеров, которые доходят до дерева доступности как <c>Group</c>, с именем класса владельца.
/// </summary>
internal sealed class GroupPeer : ControlAutomationPeer
{
    public GroupPeer(Control owner) : base(owner) { }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
    protected override string GetClassNameCore() => Owner.GetType().Name;
    /// <summary>
    /// Reporting true keeps these containers in the control view of the automation tree, not only
    /// the raw view.
    /// </summary>
    protected override bool IsControlElementCore() => true;
}

/// <summary>
/// <c>Border</c>, который в дереве доступности виден как <c>Group</c>, как и <c>UiaGrid</c>.
/// </summary>
public class UiaBorder : Border
{
    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);
}

/// <summary>
/// Uses the same peer as UiaBorder, so a Grid also reports as a Group.
/// </summary>
public class UiaGrid : Grid
{
    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);
}
