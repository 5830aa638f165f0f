// Does a caller's part: each argument is a field, `Name=text,start,length` or a bare `Name` for one with no text.
using System;
using System.Linq;
using interop.UIAutomationCore;

class Program : IUIAutomationFocusChangedEventHandler {
    /// <summary>
    /// Called from inside each Focus while registered; CachedName works only because the request
    /// registered with this handler includes the name property.
    /// </summary>
    public void HandleFocusChangedEvent(IUIAutomationElement sender) => Console.WriteLine($"focus changed: {sender.CachedName}");

    /// <summary>
    /// GetBoundingRectangles gives four numbers per rectangle (left, top, width, height), so
    /// {50,10,16,16,10,26,32,16} prints as "50,10,16,16 10,26,32,16".
    /// </summary>
    static string Rects(IUIAutomationTextRange range) =>
        string.Join(" ", range.GetBoundingRectangles().Chunk(4).Select(r => string.Join(",", r)));

    static void Main(string[] args) {
        if (args.Length == 0) {
            Console.WriteLine("usage: example Name=text,start,length ... or a bare Name for a field with no text");
            return;
        }
        var automation = new CUIAutomation();
        for (int i = 0; i < args.Length; i++) {
            // Fields are stacked 100 px apart, so the second argument gets top 110 and bottom 200.
            var bounds = new tagRECT { left = 10, top = 10 + 100 * i, right = 410, bottom = 100 + 100 * i };
            int equals = args[i].IndexOf('=');
            if (equals < 0) { automation.AddField(args[i], bounds); continue; }
            var name = args[i][..equals];
            var parts = args[i][(equals + 1)..].Split(',');
            // All parts but the last two are the text, rejoined so it may hold commas, and a typed
            // \n becomes a newline: "Notes=a,b\nc,2,3" gives text "a,b", a newline, "c", start 2
            // and length 3.
            var text = string.Join(",", parts[..^2]).Replace("\\n", "\n");
            automation.AddField(name, bounds, text, int.Parse(parts[^2]), int.Parse(parts[^1]));
        }
        var request = automation.CreateCacheRequest();
        request.AddProperty(CUIAutomation.UIA_NamePropertyId);
        request.AddProperty(CUIAutomation.UIA_BoundingRectanglePropertyId);
        request.AddPattern(CUIAutomation.UIA_TextPatternId);
        request.AutomationElementMode = AutomationElementMode.AutomationElementMode_None;
        var program = new Program();
        // Registered before the loop, so each Focus below also prints a focus changed line.
        automation.AddFocusChangedEventHandler(request, program);
        for (int i = 0; i < args.Length; i++) {
            automation.Focus(i);
            var element = automation.GetFocusedElementBuildCache(request);
            var r = element.CachedBoundingRectangle;
            Console.WriteLine($"{element.CachedName} {r.left},{r.top},{r.right},{r.bottom}");
            if (element.GetCachedPattern(CUIAutomation.UIA_TextPatternId) is not IUIAutomationTextPattern pattern) {
                Console.WriteLine("no text pattern");
                continue;
            }
            var selection = pattern.GetSelection();
            for (int k = 0; k < selection.Length; k++) {
                var range = selection.GetElement(k);
                // An empty selection is just the caret and has no rectangles, so its end is pushed
                // one character on to show the cell after the caret.
                if (range.GetBoundingRectangles().Length > 0) Console.WriteLine($"selection: {Rects(range)}");
                else {
                    range.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, TextUnit.TextUnit_Character, 1);
                    Console.WriteLine($"at caret: {Rects(range)}");
                }
                range.ExpandToEnclosingUnit(TextUnit.TextUnit_Word);
                Console.WriteLine($"word: {Rects(range)}");
                // Expands from the word just found, so this covers the line or lines holding that
                // word.
                range.ExpandToEnclosingUnit(TextUnit.TextUnit_Line);
                Console.WriteLine($"line: {Rects(range)}");
            }
            // Only fields with a text pattern reach here; the result is read as IAccessible and
            // asked for the caret's place on screen.
            var caret = (Accessibility.IAccessible)automation.AccessibleObjectFromWindow(CUIAutomation.OBJID_CARET);
            caret.accLocation(out int x, out int y, out int w, out int h, 0);
            Console.WriteLine($"caret: {x},{y},{w},{h}");
        }
        // Removed first, so the closing Focus prints nothing.
        automation.RemoveFocusChangedEventHandler(program);
        automation.Focus(0);
    }
}
