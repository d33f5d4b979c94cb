// XAML reader of the Silverlight runtime stand-in: builds object trees from XAML (LoadComponent, XamlReader.Load, templates, resource dictionaries).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Documents;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    internal static class XamlLoader
    {
        /// <summary>The document being read on this thread: relative URIs resolve against its assembly and folder.</summary>
        [ThreadStatic] internal static XamlBuilder Current;

        /// <summary>Fills the existing <paramref name="component"/> from the XAML at <paramref name="uri"/>.</summary>
        internal static void LoadComponent(object component, Uri uri)
        {
            string text = ReadResource(uri, component.GetType().Assembly, out Assembly asm, out string path);
            new XamlBuilder(component, asm, path, null).Run(XDocument.Parse(text, LoadOptions.SetLineInfo).Root, component);
        }

        /// <summary>Reads the ResourceDictionary XAML at <paramref name="uri"/> into <paramref name="dict"/>.</summary>
        internal static void LoadInto(ResourceDictionary dict, Uri uri)
        {
            string text = ReadResource(uri, null, out Assembly asm, out string path);
            new XamlBuilder(null, asm, path, null).Run(XDocument.Parse(text, LoadOptions.SetLineInfo).Root, dict);
        }

        internal static object Load(string xaml)
        {
            return new XamlBuilder(null, null, null, null).Run(XDocument.Parse(xaml, LoadOptions.SetLineInfo).Root, null);
        }

        /// <summary>
        /// "/Asm;component/path.xaml": manifest resource "path.xaml" of the loaded assembly Asm. Without an assembly:
        /// the document being read (its folder first), else <paramref name="fallback"/>, else the application's assembly.
        /// </summary>
        internal static string ReadResource(Uri uri, Assembly fallback, out Assembly asm, out string path)
        {
            string s = uri.OriginalString.Replace('\\', '/');
            int comp = s.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            var candidates = new List<string>();
            if (s.StartsWith("/") && comp > 0)
            {
                asm = FindAssembly(s.Substring(1, comp - 1)) ?? throw new FileNotFoundException("Assembly not loaded: " + s);
                candidates.Add(s.Substring(comp + ";component/".Length));
            }
            else
            {
                asm = Current?.Asm ?? fallback ?? Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly();
                string dir = Path.GetDirectoryName(Current?.Path ?? "")?.Replace('\\', '/');
                if (!s.StartsWith("/") && !string.IsNullOrEmpty(dir)) candidates.Add(dir + "/" + s);
                candidates.Add(s.TrimStart('/'));
            }
            string[] names = asm.GetManifestResourceNames();
            foreach (string c in candidates)
            {
                path = names.FirstOrDefault(n => string.Equals(n.Replace('\\', '/'), c, StringComparison.OrdinalIgnoreCase));
                if (path == null) continue;
                using (var r = new StreamReader(asm.GetManifestResourceStream(path), Encoding.UTF8, true)) return r.ReadToEnd();
            }
            throw new FileNotFoundException("No XAML resource " + candidates.Last() + " in assembly " + asm.GetName().Name + " (" + s + ").");
        }

        /// <summary>A loaded assembly of that simple name, else one .NET (or the runtime's AssemblyResolve) can load.</summary>
        internal static Assembly FindAssembly(string simpleName)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (string.Equals(a.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase)) return a;
            try { return Assembly.Load(new AssemblyName(simpleName)); }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Reads one XAML document (or one template instance): component for events, namescope, objects under construction.</summary>
    internal sealed class XamlBuilder
    {
        const string XNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly string[] RuntimeNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Shapes",
            "System.Windows.Documents", "System.Windows.Media", "System.Windows.Media.Animation",
            "System.Windows.Media.Imaging", "System.Windows.Interactivity", "Microsoft.Expression.Controls",
        };
        static readonly string[] DesignNamespaces =
        {
            "http://schemas.microsoft.com/expression/blend/2008", "http://schemas.openxmlformats.org/markup-compatibility/2006",
        };
        static readonly Assembly Runtime = typeof(DependencyObject).Assembly;
        static readonly ConcurrentDictionary<string, Type> Types = new ConcurrentDictionary<string, Type>();
        static readonly ConcurrentDictionary<Type, PropertyInfo> ContentProps = new ConcurrentDictionary<Type, PropertyInfo>();

        static readonly object NoValue = new object();
        readonly object component;
        internal readonly Assembly Asm;
        internal readonly string Path;
        readonly List<object> chain;
        readonly Dictionary<string, object> names = new Dictionary<string, object>();
        bool rootSeen;

        public XamlBuilder(object component, Assembly asm, string path, object[] outer)
        {
            this.component = component;
            Asm = asm;
            Path = path;
            chain = outer == null ? new List<object>() : new List<object>(outer);
        }

        public object Run(XElement root, object existingRoot)
        {
            XamlBuilder saved = XamlLoader.Current;
            XamlLoader.Current = this;
            try { return Build(root, existingRoot); }
            finally { XamlLoader.Current = saved; }
        }

        object Build(XElement e, object existing)
        {
            try
            {
                Type type = existing != null ? existing.GetType() : ResolveType(e.Name);
                if (existing == null && IsTextValue(type, e)) return Convert(type, e.Value, e);
                object obj = existing ?? Activator.CreateInstance(type);
                if (!rootSeen)
                {
                    rootSeen = true;
                    // A created root that already has a namescope (a UserControl filled by its own XAML) keeps it.
                    if (obj is DependencyObject d && !(obj is ResourceDictionary) && (existing != null || NameScope.GetNameScope(d) == null))
                        NameScope.SetNameScope(d, names);
                }
                if (obj is FrameworkTemplate template)
                {
                    SetAttributes(e, obj);
                    template.Factory = MakeFactory(e);
                    return obj;
                }
                chain.Add(obj);
                try
                {
                    SetAttributes(e, obj);
                    foreach (XNode n in e.Nodes())
                    {
                        if (n is XElement c)
                        {
                            if (c.Name.LocalName.Contains('.')) ReadPropertyElement(c, obj);
                            else AddContent(obj, Build(c, null), c);
                        }
                        else if (n is XText t && t.Value.Trim().Length > 0)
                            AddText(obj, Regex.Replace(t.Value, @"\s+", " ").Trim(), e);
                    }
                }
                finally { chain.RemoveAt(chain.Count - 1); }
                return obj;
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                if (inner is XamlParseException xpe && xpe.LineNumber > 0) ExceptionDispatchInfo.Capture(inner).Throw();
                var li = (IXmlLineInfo)e;
                throw new XamlParseException(inner.Message + " [" + (Path ?? "XAML") + " line " + li.LineNumber + ", <" + e.Name.LocalName + ">]",
                    li.LineNumber, li.LinePosition, inner is XamlParseException ? inner.InnerException : inner);
            }
        }

        /// <summary>sys:Double, sys:String, a Color with text...: the element's text is the value.</summary>
        static bool IsTextValue(Type t, XElement e)
        {
            if (t == typeof(string) || t.IsPrimitive || t.IsEnum || t == typeof(decimal) || t == typeof(TimeSpan)) return true;
            return t.IsValueType && !e.HasElements && e.Value.Trim().Length > 0;
        }

        /// <summary>A template builds its one content element anew on each call: new namescope, same component and resources.</summary>
        Func<DependencyObject> MakeFactory(XElement e)
        {
            XElement content = e.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains('.'));
            object[] outer = chain.ToArray();
            object comp = component;
            Assembly asm = Asm;
            string path = Path;
            return () => content == null ? null : new XamlBuilder(comp, asm, path, outer).Run(content, null) as DependencyObject;
        }

        void SetAttributes(XElement e, object obj)
        {
            // Setter.Property and Style.TargetType first: other values convert by them.
            foreach (XAttribute a in e.Attributes().OrderBy(a => a.Name.LocalName == "Property" || a.Name.LocalName == "TargetType" ? 0 : 1))
            {
                string ns = a.Name.NamespaceName, name = a.Name.LocalName;
                if (a.IsNamespaceDeclaration) continue;
                if (ns == XNs)
                {
                    if (name == "Name") RegisterName(a.Value, obj);
                    continue; // x:Key is read by the dictionary, x:Class by the build
                }
                int dot = name.IndexOf('.');
                if (ns.Length > 0 && (dot < 0 || DesignNamespaces.Contains(ns))) continue; // d:, mc:
                if (dot < 0) { SetMember(obj, name, a.Value, e); continue; }
                Type owner = ResolveType(XName.Get(name.Substring(0, dot), ns.Length > 0 ? ns : e.GetDefaultNamespace().NamespaceName));
                SetAttached(owner, name.Substring(dot + 1), obj, a.Value, e);
            }
        }

        void RegisterName(string name, object obj)
        {
            if (!names.ContainsKey(name)) names[name] = obj;
            PropertyInfo p = FindProperty(obj.GetType(), "Name");
            if (p != null && p.PropertyType == typeof(string) && p.GetSetMethod(true) != null) p.SetValue(obj, name);
        }

        void SetMember(object obj, string name, string value, XElement e)
        {
            Type t = obj.GetType();
            PropertyInfo p = FindProperty(t, name);
            if (p == null)
            {
                EventInfo ev = t.GetEvent(name) ?? throw new XamlParseException(t.Name + " has no property or event \"" + name + "\".");
                WireEvent(obj, ev, value);
            }
            else if (name == "Name" && p.PropertyType == typeof(string)) RegisterName(value, obj);
            else if (IsExt(value))
                Assign(obj, value, ValueType(obj, p), () => DependencyProperty.FromName(t, name), v => p.SetValue(obj, v), e);
            else if (p.PropertyType == typeof(DependencyProperty)) p.SetValue(obj, SetterProperty(value, e));
            else p.SetValue(obj, Convert(ValueType(obj, p), Unescape(value), e));
        }

        /// <summary>Setter.Value converts to the type of the Setter's property.</summary>
        static Type ValueType(object obj, PropertyInfo p)
        {
            return obj is Setter s && p.Name == "Value" && s.Property != null ? s.Property.PropertyType : p.PropertyType;
        }

        void SetAttached(Type owner, string name, object obj, string value, XElement e)
        {
            MethodInfo set = FindStatic(owner, "Set" + name, 2) ?? throw new XamlParseException(owner.Name + " has no attached property \"" + name + "\".");
            Type pt = set.GetParameters()[1].ParameterType;
            if (IsExt(value))
                Assign(obj, value, pt, () => DependencyProperty.FromName(owner, name), v => set.Invoke(null, new[] { obj, v }), e);
            else set.Invoke(null, new[] { obj, Convert(pt, Unescape(value), e) });
        }

        /// <summary>A markup-extension value: a Binding is set on the target's property, anything else is assigned.</summary>
        void Assign(object obj, string text, Type valueType, Func<DependencyProperty> dp, Action<object> set, XElement e)
        {
            int i = 0;
            object v = Eval(ParseExt(text, ref i), e);
            if (v == NoValue) return;
            if (!(v is Binding b)) set(Coerce(v, valueType, e));
            else if (obj is FrameworkElement fe) fe.SetBinding(dp() ?? throw new XamlParseException("No property to bind."), b);
            else throw new XamlParseException("{Binding} needs a FrameworkElement target, not " + obj.GetType().Name + ".");
        }

        object Coerce(object v, Type type, XElement e)
        {
            return v is string s && !type.IsInstanceOfType(v) ? Convert(type, s, e) : v;
        }

        object Convert(Type type, string s, XElement e)
        {
            return XamlValue.Convert(type, s, n => ResolveTypeName(n, e));
        }

        static bool IsExt(string v) { return v.StartsWith("{") && !v.StartsWith("{}"); }
        static string Unescape(string v) { return v.StartsWith("{}") ? v.Substring(2) : v; }

        object Eval(object arg, XElement e)
        {
            if (!(arg is Ext x)) return arg;
            string name = x.Name.Substring(x.Name.IndexOf(':') + 1);
            if (name == "Binding")
            {
                var b = new Binding();
                foreach (KeyValuePair<string, object> kv in x.Args)
                {
                    PropertyInfo p = typeof(Binding).GetProperty(kv.Key ?? "Path") ?? throw new XamlParseException("Binding has no " + kv.Key + ".");
                    p.SetValue(b, Coerce(Eval(kv.Value, e), p.PropertyType, e));
                }
                return b;
            }
            string first = x.Args.Count > 0 ? Eval(x.Args[0].Value, e) as string : null;
            if (name == "Null") return null;
            if (name == "StaticResource") return FindResource(first);
            if (name == "Type") return ResolveTypeName(first, e);
            if (name == "TemplateBinding") return NoValue; // templates are not applied by the stand-in
            throw new XamlParseException("Unsupported markup extension {" + x.Name + "}.");
        }

        /// <summary>Resources of the objects being built, innermost first, then the application's.</summary>
        object FindResource(object key)
        {
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                ResourceDictionary rd = chain[i] as ResourceDictionary ?? (chain[i] as FrameworkElement)?.Resources ?? (chain[i] as Application)?.Resources;
                if (rd != null && rd.Contains(key)) return rd[key];
            }
            ResourceDictionary app = Application.Current?.Resources;
            if (app != null && app.Contains(key)) return app[key];
            throw new XamlParseException("Cannot find a Resource with the Name/Key " + key + ".");
        }

        /// <summary>Setter Property="X": X of the enclosing Style's TargetType; "Owner.X" names an attached property.</summary>
        DependencyProperty SetterProperty(string value, XElement e)
        {
            string name = value.Trim().Trim('(', ')');
            int dot = name.LastIndexOf('.');
            Type owner = dot > 0 ? ResolveTypeName(name.Substring(0, dot), e) : chain.OfType<Style>().LastOrDefault()?.TargetType;
            if (owner == null) throw new XamlParseException("Setter Property=\"" + value + "\" outside a Style with a TargetType.");
            return DependencyProperty.FromName(owner, name.Substring(dot + 1)) ?? throw new XamlParseException(owner.Name + " has no property " + name + ".");
        }

        void WireEvent(object obj, EventInfo ev, string handler)
        {
            if (component == null) throw new XamlParseException("Event " + ev.Name + "=\"" + handler + "\" needs a code-behind class.");
            Delegate d = null;
            for (Type t = component.GetType(); t != null && d == null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == handler && (d = Delegate.CreateDelegate(ev.EventHandlerType, component, m, false)) != null) break;
            if (d == null) throw new XamlParseException(component.GetType().Name + " has no method " + handler + " for event " + ev.Name + ".");
            ev.AddEventHandler(obj, d);
        }

        /// <summary>&lt;Owner.Prop&gt;: a property of the object (set, or added to its collection), or an attached one.</summary>
        void ReadPropertyElement(XElement pe, object obj)
        {
            string ln = pe.Name.LocalName;
            int dot = ln.IndexOf('.');
            Type owner = ResolveType(XName.Get(ln.Substring(0, dot), pe.Name.NamespaceName));
            string name = ln.Substring(dot + 1);
            PropertyInfo p = owner.IsInstanceOfType(obj) ? FindProperty(obj.GetType(), name) : null;
            MethodInfo get = p == null ? FindStatic(owner, "Get" + name, 1) : null;
            MethodInfo set = p == null ? FindStatic(owner, "Set" + name, 2) : null;
            if (p == null && get == null && set == null) throw new XamlParseException(owner.Name + " has no property \"" + name + "\".");
            foreach (XNode n in pe.Nodes())
            {
                if (n is XText t && t.Value.Trim().Length > 0)
                {
                    if (p != null) SetMember(obj, p.Name, t.Value.Trim(), pe);
                    else SetAttached(owner, name, obj, t.Value.Trim(), pe);
                }
                if (!(n is XElement c)) continue;
                object item = Build(c, null);
                if (p != null) { Put(obj, p, item, c); continue; }
                object cur = get?.Invoke(null, new[] { obj });
                bool fits = set != null && (item == null || set.GetParameters()[1].ParameterType.IsInstanceOfType(item));
                if (!fits && IsCollection(cur)) AddItem(cur, item, c);
                else if (set != null) set.Invoke(null, new[] { obj, item });
                else throw new XamlParseException(owner.Name + "." + name + " cannot take " + item?.GetType().Name + ".");
            }
        }

        /// <summary>Sets the property to the item when it fits, else adds the item to the property's collection.</summary>
        void Put(object obj, PropertyInfo p, object item, XElement itemElement)
        {
            bool settable = p.GetSetMethod() != null;
            Type pt = p.PropertyType;
            if (settable && (item == null || pt.IsInstanceOfType(item))) { p.SetValue(obj, item); return; }
            object cur = p.GetValue(obj);
            if (cur == null && settable && pt != typeof(object) && !pt.IsAbstract && pt.GetConstructor(Type.EmptyTypes) != null)
                p.SetValue(obj, cur = Activator.CreateInstance(pt));
            if (!IsCollection(cur)) throw new XamlParseException(obj.GetType().Name + "." + p.Name + " cannot take " + item?.GetType().Name + ".");
            AddItem(cur, item, itemElement);
        }

        void AddContent(object obj, object item, XElement itemElement)
        {
            PropertyInfo p = obj is IDictionary ? null : ContentProperty(obj.GetType());
            if (p != null) Put(obj, p, item, itemElement);
            else if (IsCollection(obj)) AddItem(obj, item, itemElement);
            else throw new XamlParseException(obj.GetType().Name + " has no content property.");
        }

        /// <summary>Text content: a string (or object) content property gets it, TextBlock's Inlines a Run, a list the string.</summary>
        void AddText(object obj, string text, XElement e)
        {
            PropertyInfo p = ContentProperty(obj.GetType());
            object cur = p?.GetValue(obj);
            if (p != null && p.GetSetMethod() != null && (p.PropertyType == typeof(object) || !IsCollection(cur))) SetMember(obj, p.Name, text, e);
            else if (p?.Name == "Inlines") AddItem(cur, new Run { Text = text }, null);
            else if (IsCollection(cur ?? obj)) AddItem(cur ?? obj, text, null);
            else throw new XamlParseException(obj.GetType().Name + " does not take text content.");
        }

        void AddItem(object collection, object item, XElement itemElement)
        {
            if (collection is IDictionary d) d.Add(KeyOf(itemElement, item), item);
            else if (collection is IList l) l.Add(item);
            else (AddMethod(collection.GetType()) ?? throw new XamlParseException(collection.GetType().Name + " is not a collection."))
                .Invoke(collection, new[] { item });
        }

        /// <summary>x:Key, else x:Name, else a Style's TargetType.</summary>
        object KeyOf(XElement el, object item)
        {
            string key = el?.Attribute(XName.Get("Key", XNs))?.Value;
            int i = 0;
            if (key != null) return IsExt(key) ? Eval(ParseExt(key, ref i), el) : key;
            string name = el?.Attribute(XName.Get("Name", XNs))?.Value;
            if (name != null) return name;
            if (item is Style s && s.TargetType != null) return s.TargetType;
            throw new XamlParseException("A resource of type " + item?.GetType().Name + " has no x:Key.");
        }

        Type ResolveTypeName(string qualified, XElement e)
        {
            qualified = qualified.Trim();
            int colon = qualified.IndexOf(':');
            XNamespace ns = colon < 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(qualified.Substring(0, colon))
                ?? throw new XamlParseException("Unknown XML prefix in \"" + qualified + "\".");
            return ResolveType(ns + qualified.Substring(colon + 1));
        }

        /// <summary>
        /// Presentation, sdk, toolkit, Blend and ed namespaces: the runtime's namespaces. clr-namespace:N;assembly=A: N.T in A,
        /// else in the runtime, else in any loaded assembly, else in the assemblies this document's assembly references.
        /// x:String, x:Double...: System types.
        /// </summary>
        Type ResolveType(XName n)
        {
            string ns = n.NamespaceName, name = n.LocalName;
            bool clr = ns.StartsWith("clr-namespace:");
            string key = ns + "|" + name + (clr && !ns.Contains("assembly=") ? "|" + Asm?.FullName : "");
            if (Types.TryGetValue(key, out Type t)) return t;
            if (ns == XNs) t = typeof(object).Assembly.GetType("System." + name);
            else if (!clr) t = RuntimeNamespaces.Select(r => Runtime.GetType(r + "." + name)).FirstOrDefault(x => x != null);
            else
            {
                string full = ns.Split(';')[0].Substring("clr-namespace:".Length).Trim() + "." + name;
                string asmName = ns.Split(';').Select(s => s.Trim()).FirstOrDefault(s => s.StartsWith("assembly="))?.Substring(9);
                Assembly home = Asm ?? Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly();
                IEnumerable<Func<Assembly>> places = new Func<Assembly>[] { () => asmName != null ? XamlLoader.FindAssembly(asmName) : Asm, () => Runtime }
                    .Concat(AppDomain.CurrentDomain.GetAssemblies().Select(a => (Func<Assembly>)(() => a)))
                    .Concat((home?.GetReferencedAssemblies() ?? new AssemblyName[0]).Select(r => (Func<Assembly>)(() => XamlLoader.FindAssembly(r.Name))));
                foreach (Func<Assembly> place in places)
                {
                    try { t = place()?.GetType(full); }
                    catch (Exception) { }
                    if (t != null) break;
                }
            }
            if (t == null) throw new XamlParseException("Unknown XAML type " + name + " in namespace \"" + ns + "\".");
            return Types[key] = t;
        }

        /// <summary>The most derived public instance property of that name (a "new" property hides the base one).</summary>
        static PropertyInfo FindProperty(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetIndexParameters().Length == 0);
                if (p != null) return p;
            }
            return null;
        }

        static MethodInfo FindStatic(Type owner, string name, int parameters)
        {
            return owner.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameters);
        }

        static MethodInfo AddMethod(Type t)
        {
            return t.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
        }

        static bool IsCollection(object o)
        {
            return o != null && !(o is string) && (o is IList || o is IDictionary || AddMethod(o.GetType()) != null);
        }

        static PropertyInfo ContentProperty(Type type)
        {
            return ContentProps.GetOrAdd(type, t =>
            {
                var a = (ContentPropertyAttribute)Attribute.GetCustomAttribute(t, typeof(ContentPropertyAttribute), true);
                return a == null ? null : FindProperty(t, a.Name);
            });
        }

        /// <summary>A parsed markup extension: its name and arguments (key null = positional; value a string or an Ext).</summary>
        sealed class Ext
        {
            public string Name;
            public readonly List<KeyValuePair<string, object>> Args = new List<KeyValuePair<string, object>>();
        }

        static Ext ParseExt(string s, ref int i)
        {
            var x = new Ext();
            int start = ++i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '}' && s[i] != ',') i++;
            x.Name = s.Substring(start, i - start);
            while (i < s.Length)
            {
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ',')) i++;
                if (i >= s.Length) break;
                if (s[i] == '}') { i++; return x; }
                string key = null;
                object val = s[i] == '{' ? ParseExt(s, ref i) : ReadToken(s, ref i);
                if (i < s.Length && s[i] == '=' && val is string k)
                {
                    key = k;
                    for (i++; i < s.Length && char.IsWhiteSpace(s[i]); i++) { }
                    val = i < s.Length && s[i] == '{' ? ParseExt(s, ref i) : ReadToken(s, ref i);
                }
                x.Args.Add(new KeyValuePair<string, object>(key, val));
            }
            throw new FormatException("Unclosed markup extension: " + s);
        }

        static string ReadToken(string s, ref int i)
        {
            var sb = new StringBuilder();
            char quote = '\0';
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; else sb.Append(c); }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '\\' && i + 1 < s.Length) sb.Append(s[++i]);
                else if (c == ',' || c == '}' || c == '=') break;
                else sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }
}
