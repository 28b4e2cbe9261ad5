/*
 * Extension helpers for editing XML trees: EnsureNode returns the first child element matching a
 * name and an optional filter, creating and attaching one if none exists, and RemoveIfEmpty
 * detaches an element that has no child elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
    public static class XElementExtensions
    {
        public static XElement EnsureNode(this XElement container, XName nodeName, Func<XElement, bool> predicate = null, Action<XElement> creatorModifier = null, bool addFirst = false)
        {
            // A null predicate matches any child, so the first element with that name is returned.
            if (predicate == null) predicate = (_) => true;
            var result = container.Elements(nodeName).Where(predicate).FirstOrDefault();
            if (result == null)
            {
                result = new XElement(nodeName);
                if (addFirst) container.AddFirst(result);
                else container.Add(result);
                // The modifier runs only on a newly created element, after it is attached, and
                // never on an existing match.
                if (creatorModifier != null)
                    creatorModifier(result);
            }
            return result;
        }

        public static void RemoveIfEmpty(this XElement container)
        {
            if (container != null)
            {
                // An element holding only text is still removed, because it has no child elements.
                if (container.IsEmpty || !container.HasElements) container.Remove();
            }
        }
    }
}
