// Stand-in of the Blend SDK, Blend drawing, Silverlight SDK and Toolkit pieces the code uses
// (System.Windows.Interactivity Behavior/Interaction, Microsoft.Expression.Controls.Callout,
// System.Windows.Controls Label/ValidationSummary/WrapPanel) and of Silverlight's IsolatedStorageSettings
// (kept as a small file in the application's store, Storage.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows.Interactivity
{
    public abstract class Behavior : DependencyObject
    {
        protected DependencyObject AssociatedObject { get; private set; }

        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }

        /// <summary>
        /// Attach replaces any earlier element without a check, unlike the Blend SDK, which throws
        /// InvalidOperationException when the behavior is already attached to another element or
        /// the element's type does not fit.
        /// </summary>
        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>Behaviors of one element: adding attaches.</summary>
    public sealed class BehaviorCollection : PresentationFrameworkCollection<Behavior>
    {
        readonly DependencyObject _owner;
        internal BehaviorCollection(DependencyObject owner) { _owner = owner; }

        /// <summary>
        /// Only insertion is handled here: removing a behavior does not call Detach, unlike the
        /// Blend SDK collection.
        /// </summary>
        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(_owner);
        }
    }

    public static class Interaction
    {
        static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), null);

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var c = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (c == null) obj.SetValue(BehaviorsProperty, c = new BehaviorCollection(obj));
            return c;
        }
    }
}

namespace Microsoft.Expression.Controls
{
    /// <summary>A speech-bubble shape with content.</summary>
    [ContentProperty("Content")]
    public sealed class Callout : ContentControl
    {
        public Callout() { IsTabStop = false; }
    }
}

namespace System.Windows.Controls
{
    /// <summary>SDK Label: shows its Content.</summary>
    public class Label : ContentControl
    {
        public Label() { IsTabStop = false; }
    }

    public class ValidationSummaryItem
    {
        public string Message { get; set; }
    }

    /// <summary>SDK ValidationSummary: a list of error items (filled by the code).</summary>
    public class ValidationSummary : Control
    {
        public ValidationSummary() { IsTabStop = false; }
        public ObservableCollection<ValidationSummaryItem> Errors { get; } = new ObservableCollection<ValidationSummaryItem>();
    }

    /// <summary>Toolkit WrapPanel.</summary>
    public class WrapPanel : Panel { }
}

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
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
            // Each assignment writes the whole file at once, unlike Silverlight, which keeps
            // changes in memory until Save is called or the application exits.
            set { _values[key] = value; Save(); }
        }
    }
}
