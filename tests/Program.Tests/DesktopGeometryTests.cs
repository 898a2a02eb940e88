using System.Reflection;
using Xunit;

namespace Program.Tests;

/// <summary>
/// The library's rules that need no window, reached by reflection because they are private.
/// </summary>
public class DesktopGeometryTests
{
    private static readonly Assembly Library = typeof(RainmeterWpfDesktop.DockEdge).Assembly;
    private static readonly Type RectType = Library.GetType("RainmeterWpfDesktop.NativeMethods+RECT", true)!;

    private static object Call(string type, string method, params object[] args) =>
        Library.GetType("RainmeterWpfDesktop." + type, true)!
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, args)!;

    private static object Rect(int left, int top, int right, int bottom)
    {
        object rect = Activator.CreateInstance(RectType)!;
        RectType.GetField("Left")!.SetValue(rect, left);
        RectType.GetField("Top")!.SetValue(rect, top);
        RectType.GetField("Right")!.SetValue(rect, right);
        RectType.GetField("Bottom")!.SetValue(rect, bottom);
        return rect;
    }

    private static (int, int, int, int) Edges(object rect) => (
        (int)RectType.GetField("Left")!.GetValue(rect)!,
        (int)RectType.GetField("Top")!.GetValue(rect)!,
        (int)RectType.GetField("Right")!.GetValue(rect)!,
        (int)RectType.GetField("Bottom")!.GetValue(rect)!);

    private static int BestOffset(int[] edges, List<int> lines, int distance) =>
        (int)Call("WindowSnapHost", "BestOffset", edges, lines, distance);

    [Fact]
    public void SnapMovesTheNearestEdgeOntoALineWithinTheDistanceOnly()
    {
        Assert.Equal(5, BestOffset(new[] { 100, 150 }, new List<int> { 155 }, 12));
        Assert.Equal(-3, BestOffset(new[] { 100, 150 }, new List<int> { 80, 97, 160 }, 12));
        Assert.Equal(0, BestOffset(new[] { 100, 150 }, new List<int> { 120, 170 }, 12));
    }

    [Theory]
    [InlineData(RainmeterWpfDesktop.DockEdge.Left, -297, 100, 3, 500)]
    [InlineData(RainmeterWpfDesktop.DockEdge.Right, 1917, 100, 2217, 500)]
    [InlineData(RainmeterWpfDesktop.DockEdge.Top, 50, -397, 350, 3)]
    public void CollapsedWindowLeavesAStripOfVisibleThicknessOnItsEdge(
        RainmeterWpfDesktop.DockEdge edge, int left, int top, int right, int bottom)
    {
        object window = Rect(50, 100, 350, 500);
        object work = Rect(0, 0, 1920, 1040);
        Assert.Equal((left, top, right, bottom), Edges(Call("EdgeAutoHideHost", "GetCollapsedRect", window, work, edge, 3)));
    }

    [Fact]
    public void RevealedWindowTouchesItsEdgeAndIsClampedIntoTheWorkArea()
    {
        object work = Rect(0, 0, 1920, 1040);
        // Hanging below the work area: pulled back up along the cross axis.
        object revealed = Call("EdgeAutoHideHost", "GetRevealedRect", Rect(-297, 900, 3, 1300), work, RainmeterWpfDesktop.DockEdge.Left);
        Assert.Equal((0, 640, 300, 1040), Edges(revealed));
        // Taller than the work area: pinned to its top.
        Assert.Equal(0, (int)Call("EdgeAutoHideHost", "ClampCrossAxis", 300, 500, 0, 400));
        Assert.Equal(1620, Edges(Call("EdgeAutoHideHost", "GetRevealedRect", Rect(1917, 0, 2217, 400), work, RainmeterWpfDesktop.DockEdge.Right)).Item1);
    }

    [Fact]
    public void RevealTriggerIsTheVisibleStripWidenedByThePaddingInsideTheWorkArea()
    {
        object work = Rect(0, 0, 1920, 1040);
        object trigger = Call("EdgeAutoHideHost", "GetTriggerRect", Rect(-297, 100, 3, 500), work, 2);
        Assert.Equal((0, 98, 5, 502), Edges(trigger));
    }
}
