using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace BackupMonitor.My
{
    /// <summary>
    /// Helper class for XML literal support; all members are static and the constructor is private
    /// so it cannot be instantiated.
    /// </summary>
    [DebuggerNonUserCode]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class InternalXmlHelper
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        private InternalXmlHelper()
        {
        }

        /// <summary>
        /// Converts from Object to XAttribute. If it cannot be converted to XAttribute,
        /// it will be converted to string and make an XAttribute out of it.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static XAttribute CreateAttribute(XName name, object value)
        {
            // Returning null lets callers drop the attribute, since XElement content ignores null
            // items.
            if (value == null)
            {
                return null;
            }
            else
            {
                return new XAttribute(name, RuntimeHelpers.GetObjectValue(value));
            }
        }

        /// <summary>
        /// Creates an XNamespace attribute.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static XAttribute CreateNamespaceAttribute(XName name, XNamespace ns)
        {
            // The namespace object is kept as an annotation so later removal can tell which
            // declarations came from the same scope by reference.
            XAttribute a = new XAttribute(name, ns.NamespaceName);
            a.AddAnnotation(ns);
            return a;
        }

        /// <summary>
        /// Removes all Inspected prefix/namespace pair definitions by doing a deep search
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static object RemoveNamespaceAttributes(string[] inScopePrefixes, XNamespace[] inScopeNs, List<XAttribute> attributes, object obj)
        {
            // Dispatches to the element or sequence overload; any other value, or null, is
            // returned unchanged.
            if (obj != null)
            {
                XElement elem = obj as XElement;
                if (elem != null)
                {
                    return RemoveNamespaceAttributes(inScopePrefixes, inScopeNs, attributes, elem);
                }
                System.Collections.IEnumerable ieElem = obj as System.Collections.IEnumerable;
                if (ieElem != null)
                {
                    return RemoveNamespaceAttributes(inScopePrefixes, inScopeNs, attributes, ieElem);
                }
            }
            return obj;
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static XElement RemoveNamespaceAttributes(string[] inScopePrefixes, XNamespace[] inScopeNs, List<XAttribute> attributes, XElement e)
        {
            // The way XAttribute linked list works is that if the last attribute in the list is removed,
            // the XAttribute property still returns the last attribute, even though that attribute is not in your Attribute list.
            if (e != null)
            {
                // The next attribute is captured before any removal, because a removed attribute
                // no longer links to its siblings.
                XAttribute a = e.FirstAttribute;
                while (a != null)
                {
                    XAttribute nextA = a.NextAttribute;
                    if (a.IsNamespaceDeclaration)
                    {
                        // Only declarations carrying an XNamespace annotation are considered;
                        // plain declarations are left in place.
                        XNamespace ns = a.Annotation<XNamespace>();
                        string name = a.Name.LocalName;
                        if (ns != null)
                        {
                            // At this point, we know we are looking at a namespace prefix definition attribute.
                            // The question is whether it is part of the walk-back-scope prefix definitions that needs be removed.
                            if (inScopePrefixes != null && inScopeNs != null)
                            {
                                for (int i = 0; i < inScopePrefixes.Length; i++)
                                {
                                    string scopePrefix = inScopePrefixes[i];
                                    XNamespace scopeNs = inScopeNs[i];

                                    // A matching prefix ends the search whether or not the
                                    // namespace is the same instance; only an identical namespace
                                    // is removed.
                                    if (name.Equals(scopePrefix))
                                    {
                                        if (ReferenceEquals(ns, scopeNs))
                                        {
                                            a.Remove();
                                        }
                                        // Setting a to null prevents the later checks from
                                        // removing or collecting this attribute again.
                                        a = null; // Cause us to abandon execution of the next block
                                        break;
                                    }
                                }
                            }

                            if (a != null)
                            {
                                // Prefixes already collected from earlier elements are handled the
                                // same way so each declaration is hoisted only once.
                                if (attributes != null)
                                {
                                    for (int i = 0; i < attributes.Count; i++)
                                    {
                                        XAttribute thatA = attributes[i];
                                        string thatName = thatA.Name.LocalName;
                                        XNamespace thatNs = thatA.Annotation<XNamespace>();
                                        if (thatNs != null)
                                        {
                                            if (name.Equals(thatName))
                                            {
                                                if (ReferenceEquals(ns, thatNs))
                                                {
                                                    a.Remove();
                                                }
                                                a = null; // see comment above.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            // A declaration not seen in scope or in the collected list is detached
                            // and recorded, so attributes must not be null when this is reached.
                            if (a != null)
                            {
                                a.Remove();
                                attributes.Add(a);
                            }
                        }
                    }
                    // Continues from the saved sibling since a may now be null or detached.
                    a = nextA;
                }
            }
            return e;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        private sealed class RemoveNamespaceAttributesClosure
        {
            /// <summary>
            /// Holds the arguments so the removal can be applied per item through a delegate with a
            /// single parameter.
            /// </summary>
            private readonly string[] m_inScopePrefixes;

            private readonly XNamespace[] m_inScopeNs;

            private readonly List<XAttribute> m_attributes;

            [EditorBrowsable(EditorBrowsableState.Never)]
            internal RemoveNamespaceAttributesClosure(string[] inScopePrefixes, XNamespace[] inScopeNs, List<XAttribute> attributes)
            {
                m_inScopePrefixes = inScopePrefixes;
                m_inScopeNs = inScopeNs;
                m_attributes = attributes;
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            internal XElement ProcessXElement(XElement elem)
            {
                return RemoveNamespaceAttributes(m_inScopePrefixes, m_inScopeNs, m_attributes, elem);
            }

            /// <summary>
            /// Non-element items such as text or attributes pass through untouched.
            /// </summary>
            [EditorBrowsable(EditorBrowsableState.Never)]
            internal object ProcessObject(object obj)
            {
                XElement elem = obj as XElement;
                if (elem != null)
                {
                    return RemoveNamespaceAttributes(m_inScopePrefixes, m_inScopeNs, m_attributes, elem);
                }
                else
                {
                    return obj;
                }
            }
        }

        /// <summary>
        /// Gets the value of the first element in the source.
        /// </summary>
        /// <returns>The value of the first element in the source</returns>
        /// <remarks>If the source is empty, the value returned is null.</remarks>
        public static string Value(IEnumerable<XElement> source)
        {
            // Returns on the first element, so later elements are never read.
            foreach (XElement e in source)
                return e.Value;
            return null;
        }

        /// <summary>
        /// Sets the value of each element in the source.
        /// </summary>
        /// <param name="value">Value to set the elements to</param>
        public static void Value(IEnumerable<XElement> source, string value)
        {
            // Every element in the source is overwritten with the same value.
            foreach (XElement e in source)
                e.Value = value;
        }

        /// <summary>
        /// Gets the value of a named attribute of the first element in the source.
        /// </summary>
        /// <param name="name">The name of the attribute</param>
        /// <returns>The value of the named attribute of the first element in the source</returns>
        /// <remarks>If the source is empty, the value returned is null.</remarks>
        public static string AttributeValue(IEnumerable<XElement> source, XName name)
        {
            // The explicit string conversion yields null when the first element lacks the
            // attribute.
            foreach (XElement e in source)
                return (string)e.Attribute(name);
            return null;
        }

        /// <summary>
        /// Sets the value of a named attribute of each element in the source.
        /// </summary>
        /// <param name="name">The name of the attribute</param>
        /// <param name="value">Value to set the attribute to</param>
        public static void AttributeValue(IEnumerable<XElement> source, XName name, string value)
        {
            // SetAttributeValue with a null value removes the attribute from each element.
            foreach (XElement e in source)
                e.SetAttributeValue(name, value);
        }

        /// <summary>
        /// Gets the value of a named attribute.
        /// </summary>
        /// <param name="name">The name of the attribute</param>
        /// <returns>The value of the named attribute</returns>
        public static string AttributeValue(XElement source, XName name)
        {
            return (string)source.Attribute(name);
        }

        /// <summary>
        /// Sets the value of a named attribute.
        /// </summary>
        /// <param name="name">The name of the attribute</param>
        /// <param name="value">Value to set the attribute to</param>
        public static void AttributeValue(XElement source, XName name, string value)
        {
            source.SetAttributeValue(name, value);
        }
    }
}
