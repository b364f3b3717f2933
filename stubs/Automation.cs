// Stand-in for UI Automation (System.Windows.Automation), for running WinHelper off Windows. It holds
// only the members that WinHelper.cs uses. A window's automation tree is the file <hwnd>.xml in the
// folder named by STUB_DESKTOP: each XML element is an automation element named by its control type,
// and its attributes are the element's properties (name, rid, rect, enabled, focused, password,
// value, readonly, invoke, selected, toggle). A pattern that acts writes the file back, and an event
// handler watches the file while it is registered.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace System.Windows.Automation
{
    /// <summary>
    /// Every element wraps the tree file's path together with one XML node, so property reads,
    /// conditions and walker steps all read that node directly. A pattern object exists only while
    /// its attribute is present, and a pattern that acts saves the whole document back to the path.
    /// Each registered handler gets a polling watch of its own, kept in a shared list until
    /// RemoveAllEventHandlers stops them all.
    /// </summary>
    public enum TreeScope
    {
        Descendants = 4,
        Subtree = 7,
    }

    public sealed class AutomationProperty
    {
        internal readonly Func<XElement, object> Read;

        internal AutomationProperty(Func<XElement, object> read)
        {
            Read = read;
        }

        // An attribute that is missing gives the property's default, as UI Automation gives one for
        // a property that the provider does not set.
        internal static AutomationProperty FromAttribute(string attribute, object missing)
        {
            return new AutomationProperty(delegate(XElement node)
            {
                XAttribute found = node.Attribute(attribute);
                if (found == null)
                {
                    return missing;
                }
                return missing is bool ? (object)(found.Value == "true") : found.Value;
            });
        }

        // The described trees have no such attribute, so the property never changes.
        internal static AutomationProperty Constant(object value)
        {
            return new AutomationProperty(delegate(XElement node) { return value; });
        }
    }

    public sealed class AutomationPattern
    {
        internal readonly string Attribute;
        internal readonly Func<AutomationElement, object> Create;

        internal AutomationPattern(string attribute, Func<AutomationElement, object> create)
        {
            Attribute = attribute;
            Create = create;
        }
    }

    public sealed class ControlType
    {
        private static readonly Dictionary<string, ControlType> known = new Dictionary<string, ControlType>();

        public static readonly ControlType TabItem = Named("TabItem");

        private ControlType(string shortName)
        {
            ProgrammaticName = "ControlType." + shortName;
        }

        public string ProgrammaticName { get; private set; }

        // One instance a name, so that control types compare by reference as UI Automation's do.
        internal static ControlType Named(string shortName)
        {
            lock (known)
            {
                ControlType type;
                if (!known.TryGetValue(shortName, out type))
                {
                    type = new ControlType(shortName);
                    known[shortName] = type;
                }
                return type;
            }
        }
    }

    public abstract class Condition
    {
        internal abstract bool Matches(AutomationElement element);
    }

    public sealed class PropertyCondition : Condition
    {
        private readonly AutomationProperty property;
        private readonly object value;

        public PropertyCondition(AutomationProperty property, object value)
        {
            this.property = property;
            this.value = value;
        }

        internal override bool Matches(AutomationElement element)
        {
            return Equals(element.GetCurrentPropertyValue(property), value);
        }
    }

    public sealed class AutomationElementCollection
    {
        private readonly List<AutomationElement> elements;

        internal AutomationElementCollection(List<AutomationElement> elements)
        {
            this.elements = elements;
        }

        public int Count { get { return elements.Count; } }

        public AutomationElement this[int index] { get { return elements[index]; } }
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = AutomationProperty.FromAttribute("name", "");
        public static readonly AutomationProperty IsEnabledProperty = AutomationProperty.FromAttribute("enabled", true);
        public static readonly AutomationProperty IsOffscreenProperty = AutomationProperty.Constant(false);
        public static readonly AutomationProperty HasKeyboardFocusProperty = AutomationProperty.FromAttribute("focused", false);
        public static readonly AutomationProperty IsPasswordProperty = AutomationProperty.FromAttribute("password", false);
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(delegate(XElement node) { return ControlType.Named(node.Name.LocalName); });

        internal readonly string Path;
        internal readonly XElement Node;

        internal AutomationElement(string path, XElement node)
        {
            Path = path;
            Node = node;
        }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            string path = System.IO.Path.Combine(Environment.GetEnvironmentVariable("STUB_DESKTOP") ?? ".", hwnd.ToInt64() + ".xml");
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("window " + hwnd.ToInt64() + " has no automation tree");
            }
            return new AutomationElement(path, XDocument.Load(path).Root);
        }

        public AutomationElementInformation Current { get { return new AutomationElementInformation(this); } }

        public object GetCurrentPropertyValue(AutomationProperty property)
        {
            return property.Read(Node);
        }

        public int[] GetRuntimeId()
        {
            XAttribute rid = Node.Attribute("rid");
            if (rid == null)
            {
                return null;
            }
            string[] parts = rid.Value.Split('.');
            int[] id = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                id[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
            }
            return id;
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = Node.Attribute(pattern.Attribute) != null ? pattern.Create(this) : null;
            return patternObject != null;
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            List<AutomationElement> found = new List<AutomationElement>();
            // Any scope other than Subtree searches every descendant in this stub, so Children or
            // Element scope is not narrowed as UI Automation narrows it.
            foreach (XElement node in scope == TreeScope.Subtree ? Node.DescendantsAndSelf() : Node.Descendants())
            {
                AutomationElement element = Wrap(node);
                if (condition.Matches(element))
                {
                    found.Add(element);
                }
            }
            return new AutomationElementCollection(found);
        }

        internal AutomationElement Wrap(XElement node)
        {
            return node == null ? null : new AutomationElement(Path, node);
        }

        internal void Save()
        {
            Node.Document.Save(Path);
        }

        public struct AutomationElementInformation
        {
            private readonly AutomationElement element;

            internal AutomationElementInformation(AutomationElement element)
            {
                this.element = element;
            }

            public string Name { get { return (string)NameProperty.Read(element.Node); } }

            public ControlType ControlType { get { return (ControlType)ControlTypeProperty.Read(element.Node); } }

            public bool IsEnabled { get { return (bool)IsEnabledProperty.Read(element.Node); } }

            public bool HasKeyboardFocus { get { return (bool)HasKeyboardFocusProperty.Read(element.Node); } }

            // rect is "x,y,w,h"; an element without it has an empty rectangle at the origin.
            public Rect BoundingRectangle
            {
                get
                {
                    XAttribute rect = element.Node.Attribute("rect");
                    if (rect == null)
                    {
                        return new Rect();
                    }
                    string[] parts = rect.Value.Split(',');
                    return new Rect(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture),
                        double.Parse(parts[2], CultureInfo.InvariantCulture), double.Parse(parts[3], CultureInfo.InvariantCulture));
                }
            }
        }
    }

    public sealed class TreeWalker
    {
        /// <summary>
        /// Every XML child counts as a child in this stub, with none filtered out, whereas UI
        /// Automation's control view leaves out elements that are not controls.
        /// </summary>
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();

        private TreeWalker()
        {
        }

        public AutomationElement GetFirstChild(AutomationElement element)
        {
            return element.Wrap(element.Node.Elements().FirstOrDefault());
        }

        public AutomationElement GetNextSibling(AutomationElement element)
        {
            return element.Wrap(element.Node.ElementsAfterSelf().FirstOrDefault());
        }
    }

    public sealed class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("invoke", delegate(AutomationElement element) { return new InvokePattern(element); });

        private readonly AutomationElement element;

        private InvokePattern(AutomationElement element)
        {
            this.element = element;
        }

        // The attribute counts the invocations, so that a test can see that one happened.
        public void Invoke()
        {
            int count;
            int.TryParse(element.Node.Attribute("invoke").Value, out count);
            element.Node.SetAttributeValue("invoke", count + 1);
            element.Save();
        }
    }

    public sealed class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("selected", delegate(AutomationElement element) { return new SelectionItemPattern(element); });
        public static readonly AutomationProperty IsSelectedProperty = AutomationProperty.FromAttribute("selected", false);

        private readonly AutomationElement element;

        private SelectionItemPattern(AutomationElement element)
        {
            this.element = element;
        }

        public SelectionItemPatternInformation Current { get { return new SelectionItemPatternInformation(element); } }

        // Selecting one item clears the selection of its siblings, as in a tab strip or a list.
        public void Select()
        {
            foreach (XElement sibling in element.Node.ElementsBeforeSelf().Concat(element.Node.ElementsAfterSelf()))
            {
                if (sibling.Attribute("selected") != null)
                {
                    sibling.SetAttributeValue("selected", "false");
                }
            }
            element.Node.SetAttributeValue("selected", "true");
            element.Save();
        }

        public struct SelectionItemPatternInformation
        {
            private readonly AutomationElement element;

            internal SelectionItemPatternInformation(AutomationElement element)
            {
                this.element = element;
            }

            public bool IsSelected { get { return (bool)IsSelectedProperty.Read(element.Node); } }
        }
    }

    public sealed class TogglePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("toggle", delegate(AutomationElement element) { return new TogglePattern(element); });
        public static readonly AutomationProperty ToggleStateProperty = AutomationProperty.FromAttribute("toggle", "");

        private readonly AutomationElement element;

        private TogglePattern(AutomationElement element)
        {
            this.element = element;
        }

        public void Toggle()
        {
            element.Node.SetAttributeValue("toggle", element.Node.Attribute("toggle").Value == "On" ? "Off" : "On");
            element.Save();
        }
    }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("value", delegate(AutomationElement element) { return new ValuePattern(element); });
        public static readonly AutomationProperty ValueProperty = AutomationProperty.FromAttribute("value", "");

        private readonly AutomationElement element;

        private ValuePattern(AutomationElement element)
        {
            this.element = element;
        }

        public ValuePatternInformation Current { get { return new ValuePatternInformation(element); } }

        public void SetValue(string value)
        {
            // The readonly attribute is not checked here, whereas UI Automation's SetValue refuses
            // a read-only control with an exception.
            element.Node.SetAttributeValue("value", value);
            element.Save();
        }

        public struct ValuePatternInformation
        {
            private readonly AutomationElement element;

            internal ValuePatternInformation(AutomationElement element)
            {
                this.element = element;
            }

            public bool IsReadOnly { get { return (string)element.Node.Attribute("readonly") == "true"; } }
        }
    }

    public static class ExpandCollapsePattern
    {
        /// <summary>
        /// Reads null for every element in this stub, where UI Automation gives the element's
        /// expand or collapse state, or its NotSupported value.
        /// </summary>
        public static readonly AutomationProperty ExpandCollapseStateProperty = AutomationProperty.Constant(null);
    }

    /// <summary>
    /// Carries no change type and no runtime id in this stub, unlike UI Automation's structure
    /// event arguments.
    /// </summary>
    public sealed class StructureChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Carries no property, old value or new value in this stub, unlike UI Automation's property
    /// event arguments.
    /// </summary>
    public sealed class AutomationPropertyChangedEventArgs : EventArgs
    {
    }

    public delegate void StructureChangedEventHandler(object sender, StructureChangedEventArgs e);

    public delegate void AutomationPropertyChangedEventHandler(object sender, AutomationPropertyChangedEventArgs e);

    public static class Automation
    {
        private static readonly List<TreeWatch> watches = new List<TreeWatch>();

        // The scope is not narrowed: the described window is the root, so its subtree is the file.
        public static void AddStructureChangedEventHandler(AutomationElement element, TreeScope scope, StructureChangedEventHandler eventHandler)
        {
            Watch(element, delegate(XElement before, XElement after)
            {
                if (before == null || after == null)
                {
                    eventHandler(element.Wrap(after ?? before), new StructureChangedEventArgs());
                }
            });
        }

        public static void AddAutomationPropertyChangedEventHandler(AutomationElement element, TreeScope scope, AutomationPropertyChangedEventHandler eventHandler, params AutomationProperty[] properties)
        {
            Watch(element, delegate(XElement before, XElement after)
            {
                if (before == null || after == null)
                {
                    return;
                }
                // The scope is ignored here as well, and the handler fires once for each listed
                // property that differs between two readings of one runtime id, so two changed
                // properties give two calls.
                foreach (AutomationProperty property in properties)
                {
                    if (!Equals(property.Read(before), property.Read(after)))
                    {
                        eventHandler(element.Wrap(after), new AutomationPropertyChangedEventArgs());
                    }
                }
            });
        }

        public static void RemoveAllEventHandlers()
        {
            lock (watches)
            {
                foreach (TreeWatch watch in watches)
                {
                    watch.Stop();
                }
                watches.Clear();
            }
        }

        private static void Watch(AutomationElement element, Action<XElement, XElement> compare)
        {
            lock (watches)
            {
                watches.Add(new TreeWatch(element.Path, compare));
            }
        }

        // Polls one tree file on a thread of its own. When the file's text changes, the old and new
        // trees are paired by runtime id and each pair is handed on: an element that was added or
        // removed comes with null on the other side.
        private sealed class TreeWatch
        {
            private readonly string path;
            private readonly Action<XElement, XElement> compare;
            private volatile bool stopped;
            private string lastText;

            public TreeWatch(string path, Action<XElement, XElement> compare)
            {
                this.path = path;
                this.compare = compare;
                lastText = File.ReadAllText(path);
                Thread thread = new Thread(Poll);
                thread.IsBackground = true;
                thread.Start();
            }

            public void Stop()
            {
                stopped = true;
            }

            private void Poll()
            {
                while (!stopped)
                {
                    Thread.Sleep(20);
                    string text;
                    Dictionary<string, XElement> before;
                    Dictionary<string, XElement> after;
                    try
                    {
                        text = File.ReadAllText(path);
                        if (text == lastText)
                        {
                            continue;
                        }
                        before = ByRuntimeId(lastText);
                        after = ByRuntimeId(text);
                    }
                    catch (Exception)
                    {
                        // A file caught in the middle of being written does not parse; it is read
                        // again on the next round.
                        continue;
                    }
                    lastText = text;
                    foreach (KeyValuePair<string, XElement> pair in after)
                    {
                        XElement old;
                        before.TryGetValue(pair.Key, out old);
                        Hand(old, pair.Value);
                    }
                    foreach (KeyValuePair<string, XElement> pair in before)
                    {
                        if (!after.ContainsKey(pair.Key))
                        {
                            Hand(pair.Value, null);
                        }
                    }
                }
            }

            private void Hand(XElement before, XElement after)
            {
                if (!stopped)
                {
                    compare(before, after);
                }
            }

            private static Dictionary<string, XElement> ByRuntimeId(string text)
            {
                Dictionary<string, XElement> elements = new Dictionary<string, XElement>();
                foreach (XElement node in XDocument.Parse(text).Root.DescendantsAndSelf())
                {
                    string rid = (string)node.Attribute("rid");
                    if (rid != null)
                    {
                        elements[rid] = node;
                    }
                }
                return elements;
            }
        }
    }
}
