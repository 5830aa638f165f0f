using System;
using System.Collections.Generic;
using interop.UIAutomationCore;
using Xunit;

public class JobTests : IUIAutomationFocusChangedEventHandler {
    readonly List<string> focusChanges = new();
    void IUIAutomationFocusChangedEventHandler.HandleFocusChangedEvent(IUIAutomationElement sender) => focusChanges.Add(sender.CachedName);

    static tagRECT Bounds(int top) => new tagRECT { left = 10, top = top, right = 410, bottom = top + 90 };

    static IUIAutomationCacheRequest Request(CUIAutomation automation, params int[] ids) {
        var request = automation.CreateCacheRequest();
        foreach (var id in ids) request.AddProperty(id);
        request.AddPattern(CUIAutomation.UIA_TextPatternId);
        return request;
    }

    [Fact]
    public void FocusedElementHoldsWhatTheCacheRequestAskedFor() {
        var automation = new CUIAutomation();
        automation.AddField("Search", Bounds(10), "hello");
        automation.AddField("OK", Bounds(110));
        automation.Focus(1);
        var element = automation.GetFocusedElementBuildCache(Request(automation, CUIAutomation.UIA_NamePropertyId, CUIAutomation.UIA_BoundingRectanglePropertyId));
        Assert.Equal("OK", element.CachedName);
        // Bounds(110) sets bottom to 110 + 90 = 200.
        Assert.Equal(200, element.CachedBoundingRectangle.bottom);
        // The pattern was requested, but OK has no text, so it gives null.
        Assert.Null(element.GetCachedPattern(CUIAutomation.UIA_TextPatternId));
        var unnamed = automation.GetFocusedElementBuildCache(Request(automation, CUIAutomation.UIA_BoundingRectanglePropertyId));
        // This request lacks the name id, so reading the name throws.
        Assert.Throws<InvalidOperationException>(() => unnamed.CachedName);
    }

    [Fact]
    public void SelectionRangesExpandAndMoveByUnit() {
        var automation = new CUIAutomation();
        automation.AddField("Notes", Bounds(10), "one two\nthree four", 5, 7);
        automation.Focus(0);
        var pattern = (IUIAutomationTextPattern)automation.GetFocusedElementBuildCache(Request(automation)).GetCachedPattern(CUIAutomation.UIA_TextPatternId);
        var selection = pattern.GetSelection();
        Assert.Equal(1, selection.Length);
        var range = selection.GetElement(0);
        // Start 5 and length 7 cover "wo\nthre": columns 5 to 7 give left 10 + 8·5 = 50 and width
        // 16, and line two from index 8 gives left 10, top 26, width 32.
        Assert.Equal(new double[] { 50, 10, 16, 16, 10, 26, 32, 16 }, range.GetBoundingRectangles());
        range.ExpandToEnclosingUnit(TextUnit.TextUnit_Word);
        // A word edge is whitespace followed by non-whitespace, so the range grows to 4..14,
        // "two\nthree " with its trailing space.
        Assert.Equal(new double[] { 42, 10, 24, 16, 10, 26, 48, 16 }, range.GetBoundingRectangles());
        // From 14 the end stops at edges 8, 4 and 0, where the text runs out after three of five
        // moves; the start follows it to 0.
        Assert.Equal(-3, range.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, TextUnit.TextUnit_Word, -5));
        range.ExpandToEnclosingUnit(TextUnit.TextUnit_Word);
        // The empty range at 0 grows to "one " up to the edge at 4.
        Assert.Equal(new double[] { 10, 10, 32, 16 }, range.GetBoundingRectangles());
        // The start moves to 8, just past the newline, and drags the end along.
        Assert.Equal(1, range.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, TextUnit.TextUnit_Line, 1));
        range.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, TextUnit.TextUnit_Character, 1);
        Assert.Equal(new double[] { 10, 26, 8, 16 }, range.GetBoundingRectangles());
        range.ExpandToEnclosingUnit(TextUnit.TextUnit_Document);
        // Document has no boundary inside the text, so both ends run out to 0 and 18.
        Assert.Equal(new double[] { 10, 10, 56, 16, 10, 26, 80, 16 }, range.GetBoundingRectangles());
    }

    [Fact]
    public void FocusChangesReachTheHandlerUntilItIsRemoved() {
        var automation = new CUIAutomation();
        automation.AddField("Search", Bounds(10), "hello");
        automation.AddField("OK", Bounds(110));
        automation.AddFocusChangedEventHandler(Request(automation, CUIAutomation.UIA_NamePropertyId), this);
        automation.Focus(1);
        automation.Focus(0);
        automation.RemoveFocusChangedEventHandler(this);
        automation.Focus(1);
        // The last Focus came after removal, so it adds no name.
        Assert.Equal(new[] { "OK", "Search" }, focusChanges);
    }

    [Fact]
    public void CaretPlaceComesFromAccLocation() {
        var automation = new CUIAutomation();
        Assert.Null(automation.AccessibleObjectFromWindow(CUIAutomation.OBJID_CARET));
        automation.AddField("OK", Bounds(10));
        automation.AddField("Notes", Bounds(110), "one\ntwo", 4, 2);
        automation.Focus(0);
        Assert.Null(automation.AccessibleObjectFromWindow(CUIAutomation.OBJID_CARET));
        automation.Focus(1);
        var caret = (Accessibility.IAccessible)automation.AccessibleObjectFromWindow(CUIAutomation.OBJID_CARET);
        caret.accLocation(out int left, out int top, out int width, out int height, 0);
        // Selection end 6 leaves "one\ntw" before the caret: two characters past the newline give
        // left 10 + 16 = 26, one newline gives top 110 + 16 = 126.
        Assert.Equal((26, 126, 1, 16), (left, top, width, height));
    }
}
