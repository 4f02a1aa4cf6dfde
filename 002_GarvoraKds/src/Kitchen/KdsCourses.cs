using Garvora.Kds.Data;

namespace Garvora.Kds.Kitchen;

/// <summary>
/// One course's lines on a card. A held group gets a fold row; when <see cref="Collapsed"/> its
/// lines are hidden and <see cref="Count"/> says how many.
/// </summary>
public sealed record KdsCourseGroup<T>(int Course, bool Held, bool Collapsed, int Count, IReadOnlyList<T> Items);

/// <summary>Course folding: a card's lines grouped by course, held courses folded or listed.</summary>
public static class KdsCourses
{
    /// <summary>
    /// Lines grouped by course number, ascending, keeping their order within a course; a course's
    /// held lines (not yet fired, not done or cancelled) form their own group after its fired ones.
    /// In <see cref="KdsHeldCoursesView.Locator"/> a held group is folded unless its course is in
    /// <paramref name="expanded"/>; <see cref="KdsHeldCoursesView.Inline"/> never folds.
    /// </summary>
    public static IReadOnlyList<KdsCourseGroup<T>> Groups<T>(IEnumerable<T> items, Func<T, int> courseOf,
        Func<T, bool> heldOf, Func<T, KitchenState> stateOf, KdsHeldCoursesView view, IReadOnlySet<int> expanded)
    {
        bool HeldLine(T i) => heldOf(i) && stateOf(i) is not (KitchenState.Done or KitchenState.Cancelled);
        return items
            .GroupBy(i => (Course: courseOf(i), Held: HeldLine(i)))
            .OrderBy(g => g.Key.Course).ThenBy(g => g.Key.Held)
            .Select(g =>
            {
                var lines = g.ToList();
                var collapsed = g.Key.Held && view == KdsHeldCoursesView.Locator && !expanded.Contains(g.Key.Course);
                return new KdsCourseGroup<T>(g.Key.Course, g.Key.Held, collapsed, lines.Count, collapsed ? [] : lines);
            })
            .ToList();
    }
}
