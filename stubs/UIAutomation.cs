// Stand-in for Windows UI Automation (UIAutomationCore.dll) and oleacc.dll's caret object, which these machines lack.
// A desktop of fields: each character takes a cell 8 px wide and 16 px high from the field's top-left corner; '\n' starts the next line.
using System;
using System.Collections.Generic;
using System.Linq;

namespace interop.UIAutomationCore {
    public class CUIAutomation : IUIAutomation {
        public const int UIA_BoundingRectanglePropertyId = 30001, UIA_NamePropertyId = 30005, UIA_TextPatternId = 10014;
        public const uint OBJID_CARET = 0xFFFFFFF8;
        readonly List<Field> fields = new();
        readonly Dictionary<IUIAutomationFocusChangedEventHandler, IUIAutomationCacheRequest> handlers = new();
        Field focused;

        // text null: a control with no TextPattern, such as a button.
        public void AddField(string name, tagRECT bounds, string text = null, int selectionStart = 0, int selectionLength = 0) =>
            fields.Add(new Field { Name = name, Bounds = bounds, Text = text, SelectionStart = selectionStart, SelectionLength = selectionLength });

        public void Focus(int index) {
            focused = fields[index];
            // Focus is a helper of this stub only; it calls each registered handler on the calling
            // thread before it returns, whereas real UI Automation delivers focus-changed events
            // asynchronously on a thread of its own.
            foreach (var handler in handlers.ToList()) handler.Key.HandleFocusChangedEvent(GetFocusedElementBuildCache(handler.Value));
        }

        public IUIAutomationElement GetFocusedElementBuildCache(IUIAutomationCacheRequest cacheRequest) =>
            new Element(focused, (CacheRequest)cacheRequest);

        public IUIAutomationCacheRequest CreateCacheRequest() => new CacheRequest();

        public void AddFocusChangedEventHandler(IUIAutomationCacheRequest cacheRequest, IUIAutomationFocusChangedEventHandler handler) => handlers[handler] = cacheRequest;

        public void RemoveFocusChangedEventHandler(IUIAutomationFocusChangedEventHandler handler) => handlers.Remove(handler);

        // Stands in for oleacc's AccessibleObjectFromWindow on the focused window.
        public object AccessibleObjectFromWindow(uint objectId) =>
            objectId == OBJID_CARET && focused?.Text != null ? new Caret(focused) : null;
    }

    class Field {
        public string Name, Text;
        public tagRECT Bounds;
        public int SelectionStart, SelectionLength;
    }

    class CacheRequest : IUIAutomationCacheRequest {
        public readonly HashSet<int> Ids = new();
        public void AddProperty(int propertyId) => Ids.Add(propertyId);
        public void AddPattern(int patternId) => Ids.Add(patternId);
        public AutomationElementMode AutomationElementMode { get; set; }
    }

    class Element(Field control, CacheRequest request) : IUIAutomationElement {
        T Cached<T>(int id, T value) =>
            request.Ids.Contains(id) ? value : throw new InvalidOperationException($"{id} is not in the cache request");
        public string CachedName => Cached(CUIAutomation.UIA_NamePropertyId, control.Name);
        public tagRECT CachedBoundingRectangle => Cached(CUIAutomation.UIA_BoundingRectanglePropertyId, control.Bounds);
        public object GetCachedPattern(int patternId) =>
            Cached(patternId, patternId == CUIAutomation.UIA_TextPatternId && control.Text != null ? new TextPattern(control) : null);
    }

    class TextPattern(Field control) : IUIAutomationTextPattern, IUIAutomationTextRangeArray {
        public IUIAutomationTextRangeArray GetSelection() => this;
        public int Length => 1;
        /// <summary>
        /// The index is ignored: any index gives a new range over the field's one selection, unlike
        /// a real range array, which holds one range per index.
        /// </summary>
        public IUIAutomationTextRange GetElement(int index) =>
            new TextRange(control, control.SelectionStart, control.SelectionStart + control.SelectionLength);
    }

    class TextRange(Field control, int start, int end) : IUIAutomationTextRange {
        string Text => control.Text;

        bool IsBoundary(TextUnit unit, int p) => p <= 0 || p >= Text.Length || unit switch {
            TextUnit.TextUnit_Character => true,
            TextUnit.TextUnit_Word => char.IsWhiteSpace(Text[p - 1]) && !char.IsWhiteSpace(Text[p]),
            TextUnit.TextUnit_Line => Text[p - 1] == '\n',
            _ => false,
        };

        public void ExpandToEnclosingUnit(TextUnit unit) {
            int s = Math.Min(start, Math.Max(0, Text.Length - 1)), e = Math.Max(end, Math.Min(start + 1, Text.Length));
            while (!IsBoundary(unit, s)) s--;
            while (!IsBoundary(unit, e)) e++;
            (start, end) = (s, e);
        }

        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count) {
            int p = endpoint == TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start ? start : end, step = Math.Sign(count), moved = 0;
            for (; moved < Math.Abs(count) && (step > 0 ? p < Text.Length : p > 0); moved++)
                do p += step; while (!IsBoundary(unit, p));
            if (endpoint == TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start) (start, end) = (p, Math.Max(end, p));
            else (start, end) = (Math.Min(start, p), p);
            return moved * step;
        }

        // left, top, width, height of each line that holds characters of the range.
        public double[] GetBoundingRectangles() {
            var rects = new List<double>();
            int lineStart = 0, top = control.Bounds.top;
            foreach (var line in Text.Split('\n')) {
                int a = Math.Max(start, lineStart), b = Math.Min(end, lineStart + line.Length);
                if (a < b) rects.AddRange(new double[] { control.Bounds.left + 8 * (a - lineStart), top, 8 * (b - a), 16 });
                lineStart += line.Length + 1;
                top += 16;
            }
            return rects.ToArray();
        }
    }

    // One COM interface under two names: its one accLocation serves both.
    class Caret(Field control) : Accessibility.IAccessible, IAccessible {
        public void accLocation(out int pxLeft, out int pyTop, out int pcxWidth, out int pcyHeight, object varChild) {
            var before = control.Text[..(control.SelectionStart + control.SelectionLength)];
            pxLeft = control.Bounds.left + 8 * (before.Length - before.LastIndexOf('\n') - 1);
            pyTop = control.Bounds.top + 16 * before.Count(c => c == '\n');
            (pcxWidth, pcyHeight) = (1, 16);
        }
    }
}
