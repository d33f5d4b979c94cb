// Stand-in of the Blend SDK, Blend drawing, Silverlight SDK and Toolkit pieces the code uses
// (System.Windows.Interactivity Behavior/Interaction, Microsoft.Expression.Controls.Callout,
// System.Windows.Controls Label/ValidationSummary/WrapPanel) and of Silverlight's IsolatedStorageSettings
// (kept as a small file in .NET's IsolatedStorageFile.GetUserStoreForApplication()).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows.Interactivity
{
    public interface IAttachedObject
    {
        DependencyObject AssociatedObject { get; }
        void Attach(DependencyObject dependencyObject);
        void Detach();
    }

    public abstract class Behavior : DependencyObject, IAttachedObject
    {
        readonly Type _type;
        DependencyObject _associated;

        internal Behavior(Type associatedType) { _type = associatedType; }

        protected Type AssociatedType { get { return _type; } }
        protected DependencyObject AssociatedObject { get { return _associated; } }
        DependencyObject IAttachedObject.AssociatedObject { get { return _associated; } }

        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == _associated) return;
            if (_associated != null) throw new InvalidOperationException("The behavior is already attached.");
            if (dependencyObject != null && !_type.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException("The behavior cannot be attached to " + dependencyObject.GetType().Name + ".");
            _associated = dependencyObject;
            if (dependencyObject != null) OnAttached();
        }

        public void Detach()
        {
            if (_associated == null) return;
            OnDetaching();
            _associated = null;
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T)) { }
        protected new T AssociatedObject { get { return (T)base.AssociatedObject; } }
    }

    /// <summary>Behaviors of one element: adding attaches, removing detaches.</summary>
    public sealed class BehaviorCollection : PresentationFrameworkCollection<Behavior>
    {
        internal BehaviorCollection(DependencyObject owner) { AssociatedObject = owner; }
        public DependencyObject AssociatedObject { get; private set; }

        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(AssociatedObject);
        }

        protected override void RemoveItem(int index)
        {
            Behavior old = this[index];
            base.RemoveItem(index);
            old.Detach();
        }

        protected override void ClearItems()
        {
            var old = new List<Behavior>(this);
            base.ClearItems();
            foreach (Behavior b in old) b.Detach();
        }
    }

    public static class Interaction
    {
        static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), null);

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            var c = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (c == null) { c = new BehaviorCollection(obj); obj.SetValue(BehaviorsProperty, c); }
            return c;
        }
    }
}

namespace Microsoft.Expression.Media
{
    public enum CalloutStyle { Rectangle = 0, RoundedRectangle = 1, Oval = 2, Cloud = 3 }
}

namespace Microsoft.Expression.Controls
{
    using Microsoft.Expression.Media;

    /// <summary>A speech-bubble shape with content.</summary>
    [ContentProperty("Content")]
    public sealed class Callout : ContentControl
    {
        public Callout() { IsTabStop = false; }
        public Point AnchorPoint { get; set; }
        public CalloutStyle CalloutStyle { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
    }
}

namespace System.Windows.Controls
{
    /// <summary>SDK Label: shows its Content.</summary>
    public class Label : ContentControl
    {
        public Label() { IsTabStop = false; }
        public FrameworkElement Target { get; set; }
    }

    public class ValidationSummaryItem
    {
        public ValidationSummaryItem() { }
        public ValidationSummaryItem(string message) { Message = message; }
        public string Message { get; set; }
        public string MessageHeader { get; set; }
        public object Context { get; set; }
        public override string ToString() => Message;
    }

    /// <summary>SDK ValidationSummary: a list of error items (filled by the code).</summary>
    public class ValidationSummary : Control
    {
        public ValidationSummary() { IsTabStop = false; }
        public ObservableCollection<ValidationSummaryItem> Errors { get; } = new ObservableCollection<ValidationSummaryItem>();
        public bool HasErrors => Errors.Count > 0;
        public object Header { get; set; }
    }

    /// <summary>Toolkit WrapPanel.</summary>
    public class WrapPanel : Panel
    {
        public Orientation Orientation { get; set; } = Orientation.Horizontal;
    }
}

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings : IEnumerable<KeyValuePair<string, object>>
    {
        const string FileName = "__ApplicationSettings.xml";
        static readonly object Sync = new object();
        static IsolatedStorageSettings _app;
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        IsolatedStorageSettings() { Load(); }

        public static IsolatedStorageSettings ApplicationSettings { get { lock (Sync) return _app ??= new IsolatedStorageSettings(); } }
        internal static void DropCache() { lock (Sync) _app = null; }

        void Load()
        {
            try
            {
                using IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                if (!store.FileExists(FileName)) return;
                XDocument doc;
                using (var s = store.OpenFile(FileName, FileMode.Open, FileAccess.Read)) doc = XDocument.Load(s);
                foreach (XElement e in doc.Root.Elements("Entry"))
                {
                    Type t = Type.GetType((string)e.Attribute("Type"), false);
                    XElement child = e.Elements().FirstOrDefault();
                    if (t == null || child == null) continue;
                    try { using (XmlReader r = child.CreateReader()) _values[(string)e.Attribute("Key")] = new DataContractSerializer(t).ReadObject(r); }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        public void Save()
        {
            var root = new XElement("Settings");
            foreach (KeyValuePair<string, object> kv in _values)
            {
                if (kv.Value == null) continue;
                var doc = new XDocument();
                using (XmlWriter w = doc.CreateWriter()) new DataContractSerializer(kv.Value.GetType()).WriteObject(w, kv.Value);
                root.Add(new XElement("Entry", new XAttribute("Key", kv.Key), new XAttribute("Type", kv.Value.GetType().AssemblyQualifiedName), doc.Root));
            }
            using IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            using var f = store.OpenFile(FileName, FileMode.Create, FileAccess.Write);
            new XDocument(root).Save(f);
        }

        public object this[string key]
        {
            get => _values.TryGetValue(key, out object v) ? v : throw new KeyNotFoundException(key);
            set { _values[key] = value; Save(); }
        }

        public void Add(string key, object value) { _values.Add(key, value); Save(); }
        public bool Contains(string key) => _values.ContainsKey(key);
        public bool Remove(string key) { bool r = _values.Remove(key); if (r) Save(); return r; }
        public void Clear() { _values.Clear(); Save(); }
        public bool TryGetValue<T>(string key, out T value)
        {
            bool ok = _values.TryGetValue(key, out object v) && v is T;
            value = ok ? (T)v : default(T);
            return ok;
        }
        public int Count => _values.Count;
        public ICollection<string> Keys => _values.Keys;
        public ICollection<object> Values => _values.Values;
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _values.GetEnumerator();
    }
}
