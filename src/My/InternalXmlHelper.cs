/*
 * Provides LINQ to XML helpers that read or write the value or an attribute of an element, build
 * attributes, and strip namespace declarations from elements. The sequence-based getters and
 * setters act only on the first element: getters return null for an empty sequence, and setters
 * then change nothing. CreateNamespaceAttribute tags each declaration with its XNamespace as an
 * annotation. RemoveNamespaceAttributes depends on that annotation, because it removes only
 * annotated declarations. The object overload sends elements and enumerables to matching
 * overloads, and the nested closure holds the scope arguments so the same removal can be applied
 * to one element at a time.
 */
namespace check_sophos_sec.My {
    using System;
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Xml.Linq;
    using System.Collections.Generic;
    
    [EditorBrowsable(EditorBrowsableState.Never)]
    [DebuggerNonUserCode()]
    internal sealed partial class InternalXmlHelper {
        
        /// <summary>
        /// The private constructor prevents instances; every member shown on the outer class is
        /// static.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private InternalXmlHelper() {
        }
        
        /// <summary>
        /// Returns inside the first loop pass, so only the first element counts. For
        /// &lt;a&gt;x&lt;/a&gt;&lt;a&gt;y&lt;/a&gt; the result is "x", and an empty sequence yields
        /// null.
        /// </summary>
        public static string get_Value(IEnumerable<XElement> source) {
            foreach (XElement e in source) {
                return e.Value;
            }
            return null;
        }
        
        /// <summary>
        /// The break stops after one assignment, so only the first element changes; an empty
        /// sequence leaves everything as it was.
        /// </summary>
        public static void set_Value(IEnumerable<XElement> source, string value) {
            foreach (XElement e in source) {
                e.Value = value;
                break; 
            }
        }
        
        /// <summary>
        /// The string cast turns a missing attribute into null, and an empty sequence also gives
        /// null.
        /// </summary>
        public static string get_AttributeValue(IEnumerable<XElement> source, XName name) {
            foreach (XElement e in source) {
                return ((string)e.Attribute(name));
            }
            return null;
        }
        
        /// <summary>
        /// Only the first element is touched; a null value makes SetAttributeValue remove the
        /// attribute instead of setting it.
        /// </summary>
        public static void set_AttributeValue(IEnumerable<XElement> source, XName name, string value) {
            foreach (XElement e in source) {
                e.SetAttributeValue(name, value);
                break; 
            }
        }
        
        /// <summary>
        /// Gives null when the attribute is absent, not an empty string.
        /// </summary>
        public static string get_AttributeValue(XElement source, XName name) {
            return ((string)source.Attribute(name));
        }
        
        /// <summary>
        /// A null value removes the attribute.
        /// </summary>
        public static void set_AttributeValue(XElement source, XName name, string value) {
            source.SetAttributeValue(name, value);
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static XAttribute CreateAttribute(XName name, object value) {
            // Returning null instead of an attribute lets the result be passed as XElement
            // content, which LINQ to XML skips when it is null.
            if ((object.ReferenceEquals(value, null))) {
                return null;
            }
            else {
                return new XAttribute(name, value);
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static XAttribute CreateNamespaceAttribute(XName name, XNamespace ns) {
            // The attribute text is the namespace URI. The annotation is what lets
            // RemoveNamespaceAttributes later recognise this declaration as one it may remove.
            XAttribute NamespaceAttribute = new XAttribute(name, ns.NamespaceName);
            NamespaceAttribute.AddAnnotation(ns);
            return NamespaceAttribute;
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static object RemoveNamespaceAttributes(string[] inScopePrefixes, XNamespace[] inScopeNs, List<XAttribute> attributes, object obj) {
            // Null and any object that is neither an element nor an enumerable come back
            // unchanged.
            if ((obj != null)) {
                XElement elem = obj as XElement;
                if ((elem != null)) {
                    return RemoveNamespaceAttributes(inScopePrefixes, inScopeNs, attributes, elem);
                }
                System.Collections.IEnumerable objs = obj as System.Collections.IEnumerable;
                if ((objs != null)) {
                    return RemoveNamespaceAttributes(inScopePrefixes, inScopeNs, attributes, objs);
                }
            }
            return obj;
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static XElement RemoveNamespaceAttributes(string[] inScopePrefixes, XNamespace[] inScopeNs, List<XAttribute> attributes, XElement e) {
            // Walks the element's own attributes and acts only on annotated namespace
            // declarations. A declaration is dropped when its prefix is already bound to the same
            // namespace in scope or in the collected list. It stays when that prefix is bound to a
            // different namespace. If the prefix is found in neither place, the declaration is
            // moved into the list.
            if ((e != null)) {
                XAttribute a = e.FirstAttribute;
                while ((a != null)) {
                    // Captured before any Remove, because a detached attribute no longer links to
                    // the rest of the element's attributes.
                    XAttribute nextA = a.NextAttribute;
                    if (a.IsNamespaceDeclaration) {
                        XNamespace ns = a.Annotation<XNamespace>();
                        // For xmlns:p the local name is the prefix p; for a default declaration it
                        // is xmlns.
                        string prefix = a.Name.LocalName;
                        if ((!object.ReferenceEquals(ns, null))) {
                            if ((!object.ReferenceEquals(inScopePrefixes, null)) && (!object.ReferenceEquals(inScopeNs, null))) {
                                // The two arrays are read in parallel by index, so inScopeNs must
                                // be at least as long as inScopePrefixes.
                                int lastScope = (inScopePrefixes.Length - 1);
                                int scope = 0;
                                for (scope = 0; (scope <= lastScope); scope++) {
                                    string scopePrefix = inScopePrefixes[scope];
                                    XNamespace scopeNs = inScopeNs[scope];
                                    // The first matching prefix decides. Setting a to null marks
                                    // the declaration as settled, so the list check and the move
                                    // below are skipped.
                                    if (prefix.Equals(scopePrefix)) {
                                        if ((ns == scopeNs)) {
                                            a.Remove();
                                        }
                                        a = null;
                                        break; 
                                    }
                                }
                            }
                            // Not settled by the scope, so compare it with declarations already
                            // collected, using the same prefix-then-namespace rule.
                            if ((a != null)) {
                                if ((!object.ReferenceEquals(attributes, null))) {
                                    int lastAtt = (attributes.Count - 1);
                                    int attr = 0;
                                    for (attr = 0; (attr <= lastAtt); attr++) {
                                        XAttribute thisAttr = attributes[attr];
                                        string attrName = thisAttr.Name.LocalName;
                                        XNamespace attrNS = thisAttr.Annotation<XNamespace>();
                                        if ((!object.ReferenceEquals(attrNS, null))) {
                                            if (prefix.Equals(attrName)) {
                                                if ((ns == attrNS)) {
                                                    a.Remove();
                                                }
                                                a = null;
                                                break; 
                                            }
                                        }
                                    }
                                }
                                // An unseen declaration is detached and recorded. A later element
                                // carrying the same prefix and namespace then has its copy removed
                                // by the check above.
                                if ((a != null)) {
                                    a.Remove();
                                    attributes.Add(a);
                                }
                            }
                        }
                    }
                    a = nextA;
                }
            }
            return e;
        }
        /// <summary>
        /// Captures the scope arrays and one shared attribute list so a single-argument method can
        /// process elements one by one. Declarations moved off one element therefore suppress
        /// matching ones on later elements.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode()]
        private sealed class RemoveNamespaceAttributesClosure {
            
            private readonly string[] m_inScopePrefixes;
            
            private readonly XNamespace[] m_inScopeNs;
            
            /// <summary>
            /// The same list instance is updated by every call made through this closure.
            /// </summary>
            private readonly List<XAttribute> m_attributes;

            [EditorBrowsable(EditorBrowsableState.Never)]
            internal RemoveNamespaceAttributesClosure(string[] inScopePrefixes, XNamespace[] inScopeNs, List<XAttribute> attributes) {
                m_inScopePrefixes = inScopePrefixes;
                m_inScopeNs = inScopeNs;
                m_attributes = attributes;
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            internal XElement ProcessXElement(XElement elem) {
                return InternalXmlHelper.RemoveNamespaceAttributes(m_inScopePrefixes, m_inScopeNs, m_attributes, elem);
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            internal object ProcessObject(object obj) {
                // Items that are not elements, such as text nodes, pass through untouched.
                XElement elem = obj as XElement;
                if ((elem != null)) {
                    return InternalXmlHelper.RemoveNamespaceAttributes(m_inScopePrefixes, m_inScopeNs, m_attributes, elem);
                }
                else {
                    return obj;
                }
            }
        }
    }
}
