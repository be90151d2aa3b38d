/*
 * The second half of the thin UI Automation wrapper: the two cache requests Init keeps, an element
 * from a window handle, and one cached read of an element's whole subtree turned into GiftNodes.
 * Calls go straight through the COM vtables of UIAutomationClient's interfaces (IUIAutomation,
 * IUIAutomationCacheRequest, IUIAutomationElement, IUIAutomationElementArray).
 */
using System.Runtime.InteropServices;
using QuaveRel.Core;

namespace QuaveRel.Feed;

public sealed partial class CompanionGiftReader
{
    internal static partial class Uia
    {
        private const int ElementModeNone = 0;
        private const ushort VtI4 = 3, VtBstr = 8;

        /// <summary>
        /// A cache request for Name, ControlType and ClassName over the raw view of the whole
        /// subtree. The full-window one keeps element references so nodes can be pinned; the poll
        /// one reads properties only. 0 when the request cannot be built.
        /// </summary>
        private static unsafe nint Request(bool full)
        {
            nint request = 0, condition = 0;
            // IUIAutomation::CreateCacheRequest.
            if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(automation, 20))(automation, &request) < 0 || request == 0) return 0;
            var add = (delegate* unmanaged[Stdcall]<nint, int, int>)Slot(request, 3);
            // put_TreeScope, get_RawViewCondition and put_TreeFilter, then put_AutomationElementMode
            // for the poll request.
            var ok = add(request, NameId) >= 0 && add(request, ControlTypeId) >= 0 && add(request, ClassNameId) >= 0
                && ((delegate* unmanaged[Stdcall]<nint, int, int>)Slot(request, 7))(request, TreeScopeSubtree) >= 0
                && ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(automation, 17))(automation, &condition) >= 0
                && ((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(request, 9))(request, condition) >= 0
                && (full || ((delegate* unmanaged[Stdcall]<nint, int, int>)Slot(request, 11))(request, ElementModeNone) >= 0);
            if (condition != 0) Marshal.Release(condition);
            if (ok) return request;
            Marshal.Release(request);
            return 0;
        }

        /// <summary>IUIAutomation::ElementFromHandle; 0 when the window has no element.</summary>
        public static unsafe nint FromHandle(nint hwnd)
        {
            nint element = 0;
            if (automation == 0 || ((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Slot(automation, 6))(automation, hwnd, &element) < 0) return 0;
            return element;
        }

        /// <summary>
        /// Reads the element's subtree in one cached call (BuildUpdatedCache) and builds at most
        /// maxNodes nodes in pre-order, so a node's Id is its index. With full, pinned[Id] holds a
        /// reference to that node's element, which the caller releases. Null when the read fails.
        /// </summary>
        public static unsafe GiftNode? Tree(nint element, bool full, int maxNodes, out List<nint> pinned)
        {
            pinned = new List<nint>();
            nint cached = 0;
            var request = full ? fullRequest : pollRequest;
            if (element == 0 || request == 0
                || ((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Slot(element, 9))(element, request, &cached) < 0 || cached == 0)
                return null;
            var count = 0;
            return Node(cached, null, full, maxNodes, pinned, ref count);
        }

        /// <summary>Takes over the reference to el: pinned with full, released otherwise.</summary>
        private static unsafe GiftNode Node(nint el, GiftNode? parent, bool full, int maxNodes, List<nint> pinned, ref int count)
        {
            var node = new GiftNode(count++, Kind(Number(el, ControlTypeId)), Text(el, NameId), Text(el, ClassNameId), parent);
            if (full) pinned.Add(el);
            nint children = 0;
            // GetCachedChildren, then the array's get_Length and GetElement.
            if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(el, 19))(el, &children) >= 0 && children != 0)
            {
                var length = 0;
                ((delegate* unmanaged[Stdcall]<nint, int*, int>)Slot(children, 3))(children, &length);
                for (var i = 0; i < length && count < maxNodes; i++)
                {
                    nint child = 0;
                    if (((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)Slot(children, 4))(children, i, &child) >= 0 && child != 0)
                        Node(child, node, full, maxNodes, pinned, ref count);
                }
                Marshal.Release(children);
            }
            if (!full) Marshal.Release(el);
            return node;
        }

        private static string Kind(int controlType) => controlType switch
        {
            CtText => "text",
            CtImage => "image",
            CtButton => "button",
            CtEdit => "edit",
            CtHyperlink => "hyperlink",
            _ => "other"
        };

        /// <summary>A cached string property (IUIAutomationElement::GetCachedPropertyValue); "" when absent.</summary>
        private static unsafe string Text(nint el, int property)
        {
            Variant v = default;
            if (((delegate* unmanaged[Stdcall]<nint, int, Variant*, int>)Slot(el, 12))(el, property, &v) < 0) return "";
            var value = v.Type == VtBstr && v.Ptr != 0 ? Marshal.PtrToStringBSTR(v.Ptr) : "";
            VariantClear(&v);
            return value;
        }

        private static unsafe int Number(nint el, int property)
        {
            Variant v = default;
            if (((delegate* unmanaged[Stdcall]<nint, int, Variant*, int>)Slot(el, 12))(el, property, &v) < 0) return 0;
            var value = v.Type == VtI4 ? v.Int : 0;
            VariantClear(&v);
            return value;
        }

        public static void AddRef(nint com) { if (com != 0) Marshal.AddRef(com); }

        public static void Release(nint com) { if (com != 0) Marshal.Release(com); }
    }
}
