// XAML reader of the Silverlight runtime stand-in: builds object trees from XAML (LoadComponent, XamlReader.Load, templates,
// resource dictionaries); also System.Windows.Markup.XamlReader, XamlParseException and ContentPropertyAttribute.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Documents;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    /// <summary>Names the property that a XAML element's child content goes into.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Builds an object tree from loose XAML text (no code-behind: event attributes are refused).</summary>
    public static class XamlReader
    {
        public static object Load(string xaml) => new XamlBuilder(null, null, null, null).Build(XDocument.Parse(xaml, LoadOptions.SetLineInfo).Root, null);
    }

    /// <summary>Thrown when XAML cannot be read or built; the message names the line.</summary>
    public class XamlParseException : Exception
    {
        /// <summary>
        /// This stub keeps only a line number, unlike Silverlight's XamlParseException, which also
        /// reports LinePosition.
        /// </summary>
        public XamlParseException(string message, int lineNumber = 0, Exception innerException = null) : base(message, innerException) { LineNumber = lineNumber; }
        public int LineNumber { get; }
    }

    internal static class XamlLoader
    {
        /// <summary>Fills the existing <paramref name="component"/> from the XAML at <paramref name="uri"/>.</summary>
        internal static void LoadComponent(object component, Uri uri) => Fill(uri, component, component);

        /// <summary>Reads the ResourceDictionary XAML at <paramref name="uri"/> into <paramref name="dict"/>.</summary>
        internal static void LoadInto(ResourceDictionary dict, Uri uri) => Fill(uri, dict, null);

        /// <summary>"/Asm;component/path.xaml": the manifest resource "path.xaml" of the loaded assembly Asm.</summary>
        static void Fill(Uri uri, object target, object component)
        {
            string s = uri.OriginalString;
            int comp = s.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            Assembly asm = FindAssembly(s.Substring(1, comp - 1)) ?? throw new FileNotFoundException("Assembly not loaded: " + s);
            string want = s.Substring(comp + ";component/".Length);
            string path = asm.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, want, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException("No XAML resource " + want + " in assembly " + asm.GetName().Name + ".");
            XElement root;
            using (Stream stream = asm.GetManifestResourceStream(path)) root = XDocument.Load(stream, LoadOptions.SetLineInfo).Root;
            new XamlBuilder(component, asm, path, null).Build(root, target);
        }

        /// <summary>The assemblies of the running start, then those of the host process.</summary>
        internal static IEnumerable<Assembly> Visible => AssemblyPart.Parts.Assemblies.Concat(AssemblyLoadContext.Default.Assemblies);

        /// <summary>A loaded assembly of that simple name, else one .NET (or the runtime's AssemblyResolve) can load.</summary>
        internal static Assembly FindAssembly(string simpleName)
        {
            foreach (Assembly a in Visible)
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
        static readonly Assembly Runtime = typeof(DependencyObject).Assembly;
        internal static readonly ConcurrentDictionary<string, Type> Types = new ConcurrentDictionary<string, Type>();
        static readonly ConcurrentDictionary<Type, PropertyInfo> ContentProps = new ConcurrentDictionary<Type, PropertyInfo>();

        readonly object component;
        readonly Assembly assembly;
        readonly string path;
        readonly List<object> chain;
        readonly Dictionary<string, object> names = new Dictionary<string, object>();
        bool rootSeen;

        public XamlBuilder(object component, Assembly asm, string path, object[] outer)
        {
            this.component = component;
            assembly = asm;
            this.path = path;
            chain = outer == null ? new List<object>() : new List<object>(outer);
        }

        internal object Build(XElement e, object existing)
        {
            try
            {
                Type type = existing != null ? existing.GetType() : ResolveType(e.Name);
                // sys:Double and the like: the element's text is the value.
                if (existing == null && (type == typeof(string) || type.IsValueType)) return Convert(type, e.Value, e);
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
                int line = ((IXmlLineInfo)e).LineNumber;
                throw new XamlParseException(inner.Message + " [" + (path ?? "XAML") + " line " + line + ", <" + e.Name.LocalName + ">]",
                    line, inner is XamlParseException ? inner.InnerException : inner);
            }
        }

        /// <summary>A template builds its one content element anew on each call: new namescope, same component and resources.</summary>
        Func<DependencyObject> MakeFactory(XElement e)
        {
            XElement content = e.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains('.'));
            object[] outer = chain.ToArray();
            return () => content == null ? null : new XamlBuilder(component, assembly, path, outer).Build(content, null) as DependencyObject;
        }

        void SetAttributes(XElement e, object obj)
        {
            foreach (XAttribute a in e.Attributes())
            {
                string ns = a.Name.NamespaceName, name = a.Name.LocalName;
                if (a.IsNamespaceDeclaration) continue;
                if (ns == XNs)
                {
                    if (name == "Name") RegisterName(a.Value, obj);
                    continue; // x:Key is read by the dictionary, x:Class by the build
                }
                int dot = name.IndexOf('.');
                if (dot < 0) { SetMember(obj, name, a.Value, e); continue; }
                Type owner = ResolveType(XName.Get(name.Substring(0, dot), ns.Length > 0 ? ns : e.GetDefaultNamespace().NamespaceName));
                SetAttached(owner, name.Substring(dot + 1), obj, a.Value, e);
            }
        }

        void RegisterName(string name, object obj)
        {
            names.TryAdd(name, obj);
            PropertyInfo p = Reflect.Property(obj.GetType(), "Name");
            if (p != null && p.PropertyType == typeof(string) && p.GetSetMethod(true) != null) p.SetValue(obj, name);
        }

        void SetMember(object obj, string name, string value, XElement e)
        {
            Type t = obj.GetType();
            PropertyInfo p = Reflect.Property(t, name);
            if (p == null) WireEvent(obj, t.GetEvent(name) ?? throw new XamlParseException(t.Name + " has no property or event \"" + name + "\"."), value);
            else if (IsExt(value)) Assign(obj, value, p.PropertyType, () => DependencyProperty.FromName(t, name), v => p.SetValue(obj, v), e);
            else if (p.PropertyType == typeof(DependencyProperty)) p.SetValue(obj, SetterProperty(value));
            else p.SetValue(obj, Convert(p.PropertyType, value, e));
        }

        void SetAttached(Type owner, string name, object obj, string value, XElement e)
        {
            MethodInfo set = FindStatic(owner, "Set" + name, 2) ?? throw new XamlParseException(owner.Name + " has no attached property \"" + name + "\".");
            Type pt = set.GetParameters()[1].ParameterType;
            if (IsExt(value))
                Assign(obj, value, pt, () => DependencyProperty.FromName(owner, name), v => set.Invoke(null, new[] { obj, v }), e);
            else set.Invoke(null, new[] { obj, Convert(pt, value, e) });
        }

        /// <summary>A markup-extension value: a Binding is set on the target's property, anything else is assigned.</summary>
        void Assign(object obj, string text, Type valueType, Func<DependencyProperty> dp, Action<object> set, XElement e)
        {
            int i = 0;
            object v = Eval(ParseExt(text, ref i), e);
            if (!(v is Binding b)) set(Coerce(v, valueType, e));
            else if (obj is FrameworkElement fe) fe.SetBinding(dp() ?? throw new XamlParseException("No property to bind."), b);
            else throw new XamlParseException("{Binding} needs a FrameworkElement target, not " + obj.GetType().Name + ".");
        }

        object Coerce(object v, Type type, XElement e) => v is string s && !type.IsInstanceOfType(v) ? Convert(type, s, e) : v;

        /// <summary>An attribute string as a value of the type: a Type by its XAML name ("Button", "c1:C1ComboBox"), else as bindings convert.</summary>
        object Convert(Type type, string s, XElement e) => type == typeof(Type) ? ResolveTypeName(s, e) : ValueCoercion.FromString(s, type);

        static bool IsExt(string v) => v.StartsWith("{");

        object Eval(object arg, XElement e)
        {
            if (!(arg is Ext x)) return arg;
            if (x.Name == "Binding")
            {
                var b = new Binding();
                foreach (KeyValuePair<string, object> kv in x.Args)
                {
                    // A Binding argument naming a property that this stub's Binding lacks, such as
                    // ElementName or RelativeSource, throws here, while Silverlight's XAML accepts
                    // it.
                    PropertyInfo p = typeof(Binding).GetProperty(kv.Key ?? "Path") ?? throw new XamlParseException("Binding has no " + kv.Key + ".");
                    p.SetValue(b, Coerce(Eval(kv.Value, e), p.PropertyType, e));
                }
                return b;
            }
            if (x.Name == "StaticResource") return FindResource(Eval(x.Args[0].Value, e));
            // Only {Binding} and {StaticResource} are evaluated in this stub, so
            // {TemplateBinding}, {RelativeSource} and {x:Null} throw here, while Silverlight's
            // XAML supports them.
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

        /// <summary>Setter Property="X": X of the enclosing Style's TargetType.</summary>
        DependencyProperty SetterProperty(string name)
        {
            Type owner = chain.OfType<Style>().Last().TargetType;
            return DependencyProperty.FromName(owner, name) ?? throw new XamlParseException(owner.Name + " has no property " + name + ".");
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

        /// <summary>&lt;Owner.Prop&gt;: a property of the object (set, or added to its collection), or an attached collection (Owner.GetProp).</summary>
        void ReadPropertyElement(XElement pe, object obj)
        {
            string ln = pe.Name.LocalName;
            int dot = ln.IndexOf('.');
            Type owner = ResolveType(XName.Get(ln.Substring(0, dot), pe.Name.NamespaceName));
            string name = ln.Substring(dot + 1);
            PropertyInfo p = owner.IsInstanceOfType(obj) ? Reflect.Property(obj.GetType(), name) : null;
            object attached = p != null ? null : (FindStatic(owner, "Get" + name, 1) ?? throw new XamlParseException(owner.Name + " has no property \"" + name + "\"."))
                .Invoke(null, new[] { obj });
            foreach (XElement c in pe.Elements())
            {
                object item = Build(c, null);
                if (p != null) Put(obj, p, item, c);
                else AddItem(attached, item, c);
            }
        }

        /// <summary>Sets the property to the item when it fits, else adds the item to the property's collection.</summary>
        void Put(object obj, PropertyInfo p, object item, XElement itemElement)
        {
            if (p.GetSetMethod() != null && (item == null || p.PropertyType.IsInstanceOfType(item))) p.SetValue(obj, item);
            else AddItem(p.GetValue(obj), item, itemElement);
        }

        void AddContent(object obj, object item, XElement itemElement)
        {
            PropertyInfo p = ContentProperty(obj.GetType());
            if (p != null) Put(obj, p, item, itemElement);
            else AddItem(obj, item, itemElement);
        }

        /// <summary>Text content goes to the content property (as a Run into a TextBlock's Inlines).</summary>
        void AddText(object obj, string text, XElement e)
        {
            PropertyInfo p = ContentProperty(obj.GetType()) ?? throw new XamlParseException(obj.GetType().Name + " does not take text content.");
            if (p.Name == "Inlines") ((IList)p.GetValue(obj)).Add(new Run { Text = text });
            else SetMember(obj, p.Name, text, e);
        }

        /// <summary>A resource dictionary takes the item by x:Key, else by x:Name; a list adds it.</summary>
        static void AddItem(object collection, object item, XElement itemElement)
        {
            // An item with neither x:Key nor x:Name throws in this stub, so a Style without a key
            // fails here, while Silverlight keys such an implicit Style by its TargetType.
            if (collection is ResourceDictionary d)
                d.Add(itemElement.Attribute(XName.Get("Key", XNs))?.Value ?? itemElement.Attribute(XName.Get("Name", XNs))?.Value
                    ?? throw new XamlParseException("A resource of type " + item?.GetType().Name + " has no x:Key."), item);
            else ((IList)collection).Add(item);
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
        /// Presentation, sdk, toolkit, Blend and ed namespaces: the runtime's namespaces. clr-namespace:N;assembly=A: N.T in A
        /// (this document's assembly without one), else in the runtime, else in any loaded assembly. x:String, x:Double...: System types.
        /// </summary>
        Type ResolveType(XName n)
        {
            string ns = n.NamespaceName, name = n.LocalName;
            bool clr = ns.StartsWith("clr-namespace:");
            string key = ns + "|" + name + (clr && !ns.Contains("assembly=") ? "|" + assembly?.FullName : "");
            if (Types.TryGetValue(key, out Type t)) return t;
            if (ns == XNs) t = typeof(object).Assembly.GetType("System." + name);
            else if (!clr) t = RuntimeNamespaces.Select(r => Runtime.GetType(r + "." + name)).FirstOrDefault(x => x != null);
            else
            {
                string full = ns.Split(';')[0].Substring("clr-namespace:".Length).Trim() + "." + name;
                string asmName = ns.Split(';').Select(s => s.Trim()).FirstOrDefault(s => s.StartsWith("assembly="))?.Substring("assembly=".Length);
                IEnumerable<Func<Assembly>> places = new Func<Assembly>[] { () => asmName != null ? XamlLoader.FindAssembly(asmName) : assembly, () => Runtime }
                    .Concat(XamlLoader.Visible.Select(a => (Func<Assembly>)(() => a)));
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

        static MethodInfo FindStatic(Type owner, string name, int parameters) =>
            owner.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameters);

        static PropertyInfo ContentProperty(Type type) => ContentProps.GetOrAdd(type, t =>
        {
            var a = (ContentPropertyAttribute)Attribute.GetCustomAttribute(t, typeof(ContentPropertyAttribute), true);
            return a == null ? null : Reflect.Property(t, a.Name);
        });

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
            int start = i;
            while (i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != '=') i++;
            return s.Substring(start, i - start).Trim();
        }
    }
}
