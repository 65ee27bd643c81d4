// Stand-in for UWP's Windows.UI.Xaml: a window on the console. Application.Start runs the UI thread
// and reads standard input, each line that names a VirtualKey being that key released; SIGCONT raises
// Resuming. LoadComponent builds a page from its .xaml beside the program. What shows goes to standard
// output: the page's buttons when the window is activated, text that a TextBlock gains, a dialog when
// it opens, and the item or button that gets the focus or the selection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;

namespace Windows.ApplicationModel.Activation
{
    public sealed class LaunchActivatedEventArgs
    {
        internal LaunchActivatedEventArgs(string arguments) { Arguments = arguments; }
        public string Arguments { get; }
    }
}

namespace Windows.UI.Xaml
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);
    public class RoutedEventArgs { }
    public sealed class ApplicationInitializationCallbackParams { }

    public class Application
    {
        public static Application Current { get; private set; }
        public Application() { Current = this; }

        public event EventHandler<object> Resuming;

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        /// <summary>Runs the UI thread until standard input ends.</summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            var ui = CoreDispatcher.Main;
            ui.Post(_ =>
            {
                callback(new ApplicationInitializationCallbackParams());
                Current.OnLaunched(new LaunchActivatedEventArgs(string.Join(" ", Environment.GetCommandLineArgs().Skip(1))));
            }, null);
            using var resumed = PosixSignalRegistration.Create(PosixSignal.SIGCONT, _ => ui.Post(_ => Current.Resuming?.Invoke(Current, null), null));
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;)
                    if (Enum.TryParse(line.Trim(), out VirtualKey key))
                        ui.Post(_ => ui.KeyUp(key), null);
                ui.Stop();
            }) { IsBackground = true }.Start();
            ui.Run();
        }

        /// <summary>
        /// Builds the component from the .xaml beside the program: an element for each tag, its attributes
        /// that name a property, x:Name into the component's field, events to the component's methods.
        /// Property elements (Grid.RowDefinitions) and attached attributes (Grid.Row) are passed over.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var xaml = XDocument.Load(Path.Combine(AppContext.BaseDirectory, resourceLocator.AbsolutePath.TrimStart('/')));
            Build((FrameworkElement)component, xaml.Root, component);
        }

        static void Build(FrameworkElement element, XElement tag, object component)
        {
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Only attributes whose property type accepts a string are set; UWP's XAML parser also
            // converts values for typed properties, while here those attributes are dropped.
            foreach (var attribute in tag.Attributes().Where(a => !a.IsNamespaceDeclaration && !a.Name.LocalName.Contains('.')))
            {
                if (attribute.Name == XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml"))
                {
                    element.Name = attribute.Value;
                    component.GetType().GetField(attribute.Value, members)?.SetValue(component, element);
                }
                else if (attribute.Name.Namespace != XNamespace.None) { }
                else if (element.GetType().GetEvent(attribute.Name.LocalName) is EventInfo e)
                    e.AddEventHandler(element, Delegate.CreateDelegate(e.EventHandlerType, component, component.GetType().GetMethod(attribute.Value, members)));
                else if (element.GetType().GetProperty(attribute.Name.LocalName) is PropertyInfo p && p.CanWrite && p.PropertyType.IsAssignableFrom(typeof(string)))
                    p.SetValue(element, attribute.Value);
            }
            foreach (var childTag in tag.Elements().Where(t => !t.Name.LocalName.Contains('.')))
            {
                // Tags are looked up only as classes in Windows.UI.Xaml.Controls, and an unknown
                // tag throws, whereas UWP resolves tags through their XAML namespaces, custom
                // controls included.
                var child = (FrameworkElement)Activator.CreateInstance(Type.GetType($"Windows.UI.Xaml.Controls.{childTag.Name.LocalName}", true));
                Build(child, childTag, component);
                element.AddChild(child);
            }
        }
    }

    public sealed class Window
    {
        public static Window Current { get; } = new Window();

        public UIElement Content { get; set; }

        FrameworkElement Page => (Content as Frame)?.Content as FrameworkElement;

        /// <summary>The buttons of the page that the window shows, dialogs left out.</summary>
        internal IEnumerable<Button> Buttons() => Page?.Shown().OfType<Button>() ?? Enumerable.Empty<Button>();

        public void Activate()
        {
            Console.WriteLine(string.Join(" ", Buttons().Select(b => $"[{b.Content}]")));
            FocusManager.FocusFirst();
            CoreDispatcher.Main.Post(_ => Page?.RaiseLoaded(), null);
        }
    }

    public class DependencyObject
    {
        public CoreDispatcher Dispatcher => CoreDispatcher.Main;
    }

    public class UIElement : DependencyObject { }

    public class FrameworkElement : UIElement
    {
        readonly List<FrameworkElement> children = new List<FrameworkElement>();

        public string Name { get; set; }
        public object DataContext { get; set; }
        public event RoutedEventHandler Loaded;

        internal void RaiseLoaded() => Loaded?.Invoke(this, new RoutedEventArgs());
        internal virtual void AddChild(FrameworkElement child) => children.Add(child);
        internal virtual IList<FrameworkElement> VisualChildren => children;
        internal IEnumerable<FrameworkElement> Shown() => VisualChildren.Where(c => c is not ContentDialog).SelectMany(c => c.Shown().Prepend(c));
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public sealed class NavigationEventArgs
    {
        internal NavigationEventArgs(object parameter) { Parameter = parameter; }
        public object Parameter { get; }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public enum ContentDialogResult { None = 0, Primary = 1, Secondary = 2 }

    public class Control : FrameworkElement
    {
        /// <summary>Builds the control's template parts if they are not built yet; true if it built them.</summary>
        public bool ApplyTemplate() => BuildTemplate();
        internal virtual bool BuildTemplate() => false;
    }
    public class Grid : FrameworkElement { }
    public class StackPanel : FrameworkElement { }
    public sealed class ItemCollection : List<object> { }

    public class Page : Control
    {
        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        internal void NavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);
    }

    public class Frame : Control
    {
        public object Content { get; private set; }

        public bool Navigate(Type sourcePageType, object parameter)
        {
            var page = (Page)Activator.CreateInstance(sourcePageType);
            Content = page;
            page.NavigatedTo(new NavigationEventArgs(parameter));
            return true;
        }
    }

    public class TextBlock : FrameworkElement
    {
        string text = "";

        /// <summary>What the text gains (or all of a new text) shows on standard output.</summary>
        public string Text
        {
            get => text;
            set
            {
                var gained = value.StartsWith(text, StringComparison.Ordinal) ? value.Substring(text.Length) : value;
                text = value;
                if (gained.Trim().Length > 0)
                    Console.WriteLine(gained.TrimEnd('\n'));
            }
        }
    }

    public class ScrollViewer : FrameworkElement
    {
        /// <summary>The lines of text it holds; the console scrolls by itself.</summary>
        public double ExtentHeight => Shown().OfType<TextBlock>().Sum(t => t.Text.Split('\n').Length);
        /// <summary>
        /// Ignores its arguments and returns true, where UWP's ChangeView scrolls or zooms the
        /// view.
        /// </summary>
        public bool ChangeView(double? horizontalOffset, double? verticalOffset, float? zoomFactor) => true;
    }

    public class Button : Control
    {
        public object Content { get; set; }
        public event RoutedEventHandler Click;
        internal void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public class ListBox : Control
    {
        object source;
        int selected = -1;

        public object ItemsSource
        {
            get => source;
            set { source = value; selected = -1; }
        }

        /// <summary>
        /// Returns a new copy of the source on every read, so anything added to it is lost, unlike
        /// UWP, where Items is the control's live collection.
        /// </summary>
        public ItemCollection Items
        {
            get
            {
                var items = new ItemCollection();
                if (source is IEnumerable all)
                    items.AddRange(all.Cast<object>());
                return items;
            }
        }

        public int SelectedIndex
        {
            get => selected;
            set
            {
                selected = value;
                if (SelectedItem != null)
                    Console.WriteLine($"selected: {SelectedItem}");
            }
        }

        public object SelectedItem => selected >= 0 && selected < Items.Count ? Items[selected] : null;

        /// <summary>
        /// Creates a new ListBoxItem on every call that is never part of the visual tree, unlike
        /// UWP, which returns the realized container.
        /// </summary>
        public DependencyObject ContainerFromIndex(int index) => index >= 0 && index < Items.Count ? new ListBoxItem(this, index) : null;
    }

    public class ListBoxItem : Control
    {
        readonly int index;
        internal ListBox Owner { get; }

        internal ListBoxItem(ListBox owner, int index)
        {
            Owner = owner;
            this.index = index;
            DataContext = owner.Items[index];
        }

        public bool IsSelected
        {
            get => Owner.SelectedIndex == index;
            // Setting false is ignored here, while in UWP it deselects the item.
            set { if (value) Owner.SelectedIndex = index; }
        }
    }

    /// <summary>Holds Buttons named PrimaryButton, SecondaryButton and CloseButton; a click on one ends ShowAsync with its result.</summary>
    public class ContentDialog : Control
    {
        internal static ContentDialog Open { get; private set; }

        readonly Button primary = new Button { Name = "PrimaryButton" };
        readonly Button secondary = new Button { Name = "SecondaryButton" };
        readonly Button close = new Button { Name = "CloseButton" };
        TaskCompletionSource<ContentDialogResult> shown;
        object focusBefore;
        bool templated;

        public ContentDialog()
        {
            primary.Click += (_, __) => Hide(ContentDialogResult.Primary);
            secondary.Click += (_, __) => Hide(ContentDialogResult.Secondary);
            close.Click += (_, __) => Hide(ContentDialogResult.None);
        }

        public object Title { get; set; }
        public object Content { get; set; }
        public string PrimaryButtonText { get => (string)primary.Content; set => primary.Content = value; }
        public string SecondaryButtonText { get => (string)secondary.Content; set => secondary.Content = value; }
        public string CloseButtonText { get => (string)close.Content; set => close.Content = value; }

        internal override void AddChild(FrameworkElement child) => Content = child;
        /// <summary>As on Windows, the buttons are in the visual tree once the template is built: when first shown, or by ApplyTemplate.</summary>
        internal override bool BuildTemplate() => !templated && (templated = true);
        internal override IList<FrameworkElement> VisualChildren =>
            (templated ? new FrameworkElement[] { primary, secondary, close } : Array.Empty<FrameworkElement>()).Concat(Content is FrameworkElement content ? new[] { content } : Array.Empty<FrameworkElement>()).ToList();
        internal IEnumerable<Button> Buttons => new[] { primary, secondary, close }.Where(b => !string.IsNullOrEmpty(b.Content as string));

        public IAsyncOperation<ContentDialogResult> ShowAsync()
        {
            // A second ShowAsync while another dialog is open just takes over Open here, while UWP
            // throws, since only one ContentDialog may be open at a time.
            Open = this;
            ApplyTemplate();
            shown = new TaskCompletionSource<ContentDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (Title != null)
                Console.WriteLine($"== {Title} ==");
            if (Content is ListBox list)
                Console.WriteLine(string.Join("\n", list.Items.Select((item, i) => $"{(i == list.SelectedIndex ? ">" : " ")} {item}")));
            else if (Content != null)
                Console.WriteLine(Content);
            Console.WriteLine(string.Join(" ", Buttons.Select(b => $"[{b.Content}]")));
            focusBefore = FocusManager.GetFocusedElement();
            FocusManager.FocusFirst();
            var result = shown.Task;
            return AsyncInfo.Run(cancel =>
            {
                cancel.Register(() => Hide(null));
                return result;
            });
        }

        void Hide(ContentDialogResult? result)
        {
            if (Open != this)
                return;
            Open = null;
            FocusManager.Focus(focusBefore);
            if (result is ContentDialogResult r)
                shown.TrySetResult(r);
            else
                shown.TrySetCanceled();
        }
    }
}

namespace Windows.UI.Xaml.Input
{
    public enum FocusNavigationDirection { Next = 0, Previous = 1, Up = 2, Down = 3, Left = 4, Right = 5, None = 6 }

    public static class FocusManager
    {
        static object focused;

        public static object GetFocusedElement() => focused;

        internal static void Focus(object element)
        {
            focused = element;
            if (element != null)
                Console.WriteLine($"focus: {(element as Button)?.Content ?? (element as ListBoxItem)?.DataContext}");
        }

        /// <summary>Where the focus may stand: in an open dialog its list and its buttons that have text, else the page's buttons.</summary>
        static List<object> Stops()
        {
            var dialog = ContentDialog.Open;
            if (dialog == null)
                return Window.Current.Buttons().Cast<object>().ToList();
            var stops = dialog.Buttons.Cast<object>().ToList();
            if (dialog.Content is ListBox list && list.Items.Count > 0)
                stops.Insert(0, list);
            return stops;
        }

        static object Resolve(object stop) => stop is ListBox list ? list.ContainerFromIndex(Math.Max(0, list.SelectedIndex)) : stop;

        internal static void FocusFirst() => Focus(Resolve(Stops().FirstOrDefault()));

        public static bool TryMoveFocus(FocusNavigationDirection focusNavigationDirection)
        {
            var stops = Stops();
            if (stops.Count == 0)
                return false;
            var at = stops.IndexOf(focused is ListBoxItem item ? item.Owner : focused);
            // Up, Down, Left and Right all step forward like Next, wrapping at the end, whereas
            // UWP looks for a target in the given direction.
            var step = focusNavigationDirection == FocusNavigationDirection.Previous ? stops.Count - 1 : 1;
            Focus(Resolve(stops[at < 0 ? (step == 1 ? 0 : stops.Count - 1) : (at + step) % stops.Count]));
            return true;
        }
    }
}

namespace Windows.UI.Xaml.Media
{
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference) => ((FrameworkElement)reference).VisualChildren.Count;
        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => ((FrameworkElement)reference).VisualChildren[childIndex];
    }
}

namespace Windows.UI.Xaml.Automation.Peers
{
    public class ButtonAutomationPeer
    {
        readonly Button owner;
        public ButtonAutomationPeer(Button owner) { this.owner = owner; }
        public void Invoke() => owner.OnClick();
    }
}
