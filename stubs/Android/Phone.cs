// Stand-in for the Android phone that runs the app: it starts the app as Android does when its icon
// is tapped, gives the window and its elements handlers, lays the screen out after each input at the
// screen size (400x800, or 800x400 turned), prints the screen, and takes taps, drags, turns and back
// from commands on standard input. Dialogs, prompts and the file picker are answered by the next line.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;

namespace StandIn
{
    public class Phone
    {
        double screenWidth = 400;
        double screenHeight = 800;

        public static Phone Current { get; private set; }

        readonly TextReader input;
        readonly TextWriter output;
        Window window;
        int gestureId;

        Phone(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Start(Console.In, Console.Out).Run();
            return 0;
        }

        /// <summary>Prints the screen, then runs each command line until the input ends or the app leaves.</summary>
        public void Run()
        {
            Say(Screen());
            string line;
            while ((line = input.ReadLine()) != null)
            {
                Say("> " + line);
                if (!Execute(line))
                {
                    break;
                }
                Say(Screen());
            }
        }

        /// <summary>
        /// Does what Android does when the icon is tapped: constructs the [Application] class, calls
        /// its OnCreate, then creates the MainLauncher activity and calls its OnCreate.
        /// </summary>
        public static Phone Start(TextReader input, TextWriter output)
        {
            Current = new Phone(input, output);
            var types = typeof(Phone).Assembly.GetTypes();
            var applicationType = types.Single(t => t.GetCustomAttribute<Android.App.ApplicationAttribute>() != null);
            var application = (Android.App.Application)Activator.CreateInstance(applicationType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
            var activityType = types.Single(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
            var activity = (Android.App.Activity)Activator.CreateInstance(activityType);
            Device.Current.Loop.Run(() => activityType.GetMethod("OnCreate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(activity, new object[] { null }));
            Current.LayoutPass();
            return Current;
        }

        public void Say(string text)
        {
            output.WriteLine(text);
            output.Flush();
        }

        /// <summary>Prints the question and takes the next line as the answer; null when input ends.</summary>
        public string Ask(string question)
        {
            Say(question);
            string answer = input.ReadLine();
            Say("> " + answer);
            return answer;
        }

        /// <summary>Shows the window: handlers with the phone's context, its lifecycle, a first layout.</summary>
        public void Show(Window window, IMauiContext context)
        {
            this.window = window;
            window.Handler = new PhoneHandler(context);
            Attach(window.Page);
            IWindow w = window;
            w.Created();
            w.Activated();
            w.Resumed();
        }

        public Page CurrentPage => window.Page is NavigationPage navigation ? navigation.CurrentPage : window.Page;

        /// <summary>Runs one command; false when the app has left the screen.</summary>
        public bool Execute(string line)
        {
            var words = line.Trim().Split(' ', 2);
            bool running = true;
            Device.Current.Loop.Run(() =>
            {
                switch (words[0])
                {
                    case "":
                        break;
                    case "tap":
                        Tap(words.Length > 1 ? words[1] : "");
                        break;
                    case "drag":
                        Drag(words.Length > 1 ? words[1] : "");
                        break;
                    case "turn":
                        (screenWidth, screenHeight) = (screenHeight, screenWidth);
                        break;
                    case "back":
                        // At the root page, back only reports that the app left and ends the
                        // command loop; the activity's OnDestroy is not called.
                        if (!((IWindow)window).BackButtonClicked() && CurrentPage == (window.Page as NavigationPage)?.RootPage)
                        {
                            Say("[home] the app left the screen");
                            running = false;
                        }
                        break;
                    default:
                        Say("commands: tap NAME | tap X Y | drag X Y DX DY | turn | back");
                        break;
                }
            });
            LayoutPass();
            return running;
        }

        void Tap(string target)
        {
            var numbers = target.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (numbers.Length == 2 && double.TryParse(numbers[0], out double x) && double.TryParse(numbers[1], out double y))
            {
                var point = new Point(x, y);
                foreach (var element in HitAncestors(point))
                {
                    if (element is IButtonController)
                    {
                        Click((VisualElement)element);
                        return;
                    }
                    // Only the topmost hit and its ancestors are tried, nearest first. The first
                    // button or tap recognizer found takes the tap, and other gesture kinds along
                    // the way are passed over.
                    var tap = element is View v ? v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() : null;
                    if (tap != null)
                    {
                        SendTapped(tap, (View)element, point);
                        return;
                    }
                }
                Say("[tap] nothing to tap there");
                return;
            }
            var found = Visible(CurrentPage).FirstOrDefault(e => NameOf(e) == target && (e is IButtonController || e is Switch || IsThumbnail(e)));
            switch (found)
            {
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case IButtonController:
                    Click((VisualElement)found);
                    break;
                case View view:
                    var bounds = Bounds(view);
                    SendTapped(view.GestureRecognizers.OfType<TapGestureRecognizer>().First(), view, bounds.Center);
                    break;
                default:
                    Say($"[tap] no \"{target}\" on the screen");
                    break;
            }
        }

        void Click(VisualElement button)
        {
            if (button.IsEnabled)
            {
                ((IButtonController)button).SendClicked();
            }
        }

        static readonly MethodInfo sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        void SendTapped(TapGestureRecognizer tap, View sender, Point point)
        {
            Func<IElement, Point?> position = relativeTo => relativeTo is VisualElement e ? point.Offset(-Bounds(e).X, -Bounds(e).Y) : point;
            sendTapped.Invoke(tap, new object[] { sender, position });
        }

        /// <summary>A pan that starts at X,Y and moves by DX,DY in steps, a frame between each.</summary>
        void Drag(string arguments)
        {
            // The pan is replayed as five updates with running totals of a quarter of DX,DY each,
            // with a pump and layout before each, not as a stream of touches. For example, "drag
            // 10 10 40 0" sends totals of 0, 10, 20, 30 and 40 in x, prints the screen, and only
            // then completes.
            var n = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToArray();
            var start = new Point(n[0], n[1]);
            var sender = HitAncestors(start).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<PanGestureRecognizer>().Any());
            if (sender == null)
            {
                Say("[drag] nothing to drag there");
                return;
            }
            int id = ++gestureId;
            Pan(sender).SendPanStarted(sender, id);
            const int steps = 4;
            for (int i = 0; i <= steps; i++)
            {
                Frame();
                sender = PanTarget(sender);
                Pan(sender).SendPan(sender, n[2] * i / steps, n[3] * i / steps, id);
            }
            Frame();
            Say("[drag] before the finger lifts:" + Environment.NewLine + Screen());
            sender = PanTarget(sender);
            Pan(sender).SendPanCompleted(sender, id);
        }

        void Frame()
        {
            Device.Current.Loop.Pump();
            LayoutPass();
        }

        static IPanGestureController Pan(View view) => view.GestureRecognizers.OfType<PanGestureRecognizer>().First();

        /// <summary>Once the finger's element drops its pan recognizer, the moves go to the nearest ancestor that has one.</summary>
        static View PanTarget(View view)
        {
            Element e = view;
            while (e != null && !(e is View v && v.GestureRecognizers.OfType<PanGestureRecognizer>().Any()))
            {
                e = e.Parent;
            }
            return (View)e ?? view;
        }

        // Layout: handlers for new elements, then measure and arrange at the screen size.
        public void LayoutPass()
        {
            Attach(window.Page);
            IView page = CurrentPage;
            page.Measure(screenWidth, screenHeight);
            page.Arrange(new Rect(0, 0, screenWidth, screenHeight));
        }

        void Attach(Element element)
        {
            if (element == null)
            {
                return;
            }
            if (element.Handler == null)
            {
                element.Handler = new PhoneHandler(window.Handler.MauiContext);
            }
            var children = element is NavigationPage navigation
                ? navigation.Navigation.NavigationStack.Cast<Element>()
                : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>();
            foreach (var child in children.ToList())
            {
                Attach(child);
            }
        }

        /// <summary>The element's bounds on the screen, scaled about its anchor.</summary>
        static Rect Bounds(VisualElement element)
        {
            double x = 0, y = 0;
            // Only translation and scale count here, not Rotation, RotationX or RotationY. A
            // rotated or flipped element is therefore hit-tested and reported by its unrotated
            // box, whereas on Android touches follow the drawn rotation.
            for (Element e = element; e is VisualElement v && e is not Page; e = e.Parent)
            {
                x += v.Frame.X + v.TranslationX;
                y += v.Frame.Y + v.TranslationY;
            }
            double w = element.Frame.Width * element.Scale, h = element.Frame.Height * element.Scale;
            // Scaling shrinks the box toward the anchor: a frame 100 wide at scale 0.5 with
            // AnchorX 0.5 gives width 50, shifted right by 25.
            return new Rect(x + (element.Frame.Width - w) * element.AnchorX, y + (element.Frame.Height - h) * element.AnchorY, w, h);
        }

        /// <summary>The topmost element under the point and then its ancestors.</summary>
        IEnumerable<Element> HitAncestors(Point point)
        {
            var hit = Hit(CurrentPage, point);
            for (Element e = hit; e != null && e is not Page; e = e.Parent)
            {
                yield return e;
            }
        }

        static Element Hit(Element element, Point point)
        {
            if (element is VisualElement v && (!v.IsVisible || v.InputTransparent))
            {
                return null;
            }
            var children = ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()
                .Select((c, i) => (c, i)).OrderByDescending(p => (p.c as VisualElement)?.ZIndex ?? 0).ThenByDescending(p => p.i);
            foreach (var (child, _) in children)
            {
                var found = Hit(child, point);
                if (found != null)
                {
                    return found;
                }
            }
            return element is VisualElement ve && element is not Page && Bounds(ve).Contains(point) ? element : null;
        }

        // The screen as text.
        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement v && !v.IsVisible)
            {
                yield break;
            }
            yield return element;
            if (IsThumbnail(element))
            {
                yield break;
            }
            foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            {
                foreach (var e in Visible(child))
                {
                    yield return e;
                }
            }
        }

        static bool IsThumbnail(Element e) => e is Border b && b.StyleId != null && b.GestureRecognizers.Any();

        static string File(ImageSource source) => (source as FileImageSource)?.File;

        /// <summary>What the user reads on an element: a button's text or image, a thumbnail's name, a switch's x:Name.</summary>
        string NameOf(Element e)
        {
            switch (e)
            {
                case Button b:
                    return string.IsNullOrEmpty(b.Text) ? File(b.ImageSource) : b.Text;
                case ImageButton ib:
                    return File(ib.Source);
                case Border b when IsThumbnail(b):
                    return b.StyleId;
                default:
                    var field = CurrentPage.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(f => f.GetValue(CurrentPage) == e);
                    return field?.Name ?? e.GetType().Name;
            }
        }

        public string Screen()
        {
            var page = CurrentPage;
            var lines = new List<string> { $"== {page.Title} ==" };
            foreach (var e in Visible(page))
            {
                switch (e)
                {
                    case Button or ImageButton:
                        lines.Add($"  button {NameOf(e)}{(((VisualElement)e).IsEnabled ? "" : " (disabled)")}");
                        break;
                    case Label label when !string.IsNullOrEmpty(label.Text):
                        lines.Add($"  label {label.Text}{(label.TextColor == null ? "" : " (" + ColorName(label.TextColor) + ")")}");
                        break;
                    case Switch toggle:
                        lines.Add($"  switch {NameOf(toggle)} {(toggle.IsToggled ? "on" : "off")}");
                        break;
                    case Border border when IsThumbnail(border):
                        lines.Add($"  thumbnail {border.StyleId}{(border.BackgroundColor != null && border.BackgroundColor != Colors.Transparent ? " (selected)" : "")}");
                        break;
                    case Image image when image.Source is StreamImageSource:
                        lines.Add("  picture shown");
                        break;
                    case Microsoft.Maui.Controls.WebView web:
                        lines.Add($"  web page {(web.Source as UrlWebViewSource)?.Url}");
                        break;
                    case Layout layout when layout.GestureRecognizers.Any() && layout.Parent is not ScrollView:
                        var b = Bounds(layout);
                        lines.Add($"  board {NameOf(layout)} on screen at {b.X:0.##},{b.Y:0.##} size {b.Width:0.##}x{b.Height:0.##}");
                        break;
                    case Shape shape when shape is not Microsoft.Maui.Controls.Shapes.Rectangle:
                        lines.Add("  " + Piece(shape));
                        break;
                }
            }
            return string.Join(Environment.NewLine, lines);
        }

        static string Piece(Shape shape)
        {
            string kind = shape is Polygon polygon ? $"polygon({polygon.Points.Count})" : "path";
            string fill = shape.Fill is SolidColorBrush brush ? ColorName(brush.Color) : "none";
            var center = Bounds(shape).Center;
            return $"piece {kind} at {shape.X:0.##},{shape.Y:0.##} size {shape.Width:0.##}x{shape.Height:0.##} rotation {shape.Rotation:0.##}"
                + (shape.RotationX == 180 ? " flipped" : "") + $" fill {fill}"
                + (shape.GestureRecognizers.Any() ? " (tray)" : "") + (shape.StrokeDashArray?.Count > 0 ? " (outline)" : "")
                + $" centre on screen {center.X:0.#},{center.Y:0.#}";
        }

        static string ColorName(Color color)
        {
            var named = typeof(Colors).GetFields(BindingFlags.Static | BindingFlags.Public)
                .FirstOrDefault(f => f.GetValue(null) is Color c && c.ToArgbHex() == color.ToArgbHex() && f.Name != "Aqua" && f.Name != "Fuchsia");
            return named?.Name ?? color.ToArgbHex(true);
        }
    }

    /// <summary>The phone's context: the app's services, plus the phone's dialogs and animations.</summary>
    public class PhoneContext : IMauiContext
    {
        public PhoneContext(IServiceProvider services)
        {
            Services = new PhoneServices(services);
            Handlers = services.GetRequiredService<IMauiHandlersFactory>();
        }

        public IServiceProvider Services { get; }
        public IMauiHandlersFactory Handlers { get; }
    }

    class PhoneServices : IServiceProvider, IKeyedServiceProvider
    {
        readonly IServiceProvider inner;
        readonly IAnimationManager animations = new AnimationManager(new PhoneTicker());

        public PhoneServices(IServiceProvider inner)
        {
            this.inner = inner;
        }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(IAnimationManager) ? animations : inner.GetService(serviceType);
        }

        public object GetKeyedService(Type serviceType, object serviceKey)
        {
            switch (serviceKey as string)
            {
                case "Microsoft.Maui.Controls.DisplayAlert":
                    return (Func<Page, AlertArguments, Task<bool>>)Alert;
                case "Microsoft.Maui.Controls.DisplayPrompt":
                    return (Func<Page, PromptArguments, Task<string>>)Prompt;
                case "Microsoft.Maui.Controls.DisplayActionSheet":
                    return (Func<Page, ActionSheetArguments, Task<string>>)ActionSheet;
            }
            return (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
        }

        public object GetRequiredKeyedService(Type serviceType, object serviceKey)
        {
            return GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");
        }

        static Task<bool> Alert(Page page, AlertArguments a)
        {
            var buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToArray();
            string answer = Phone.Current.Ask($"[alert] {a.Title}: {a.Message} [{string.Join("] [", buttons)}]");
            // An alert with one button is dismissed by any line; with two, only the accept text accepts.
            return Task.FromResult(a.Accept != null && (answer == a.Accept || buttons.Length == 1 && a.Cancel == null));
        }

        static Task<string> Prompt(Page page, PromptArguments a)
        {
            string answer = Phone.Current.Ask($"[prompt] {a.Title}: {a.Message} (initial \"{a.InitialValue}\"; type the text, empty line cancels)");
            // An empty line counts as cancel, so unlike the real prompt an empty text can't be
            // accepted.
            return Task.FromResult(string.IsNullOrEmpty(answer) ? null : answer);
        }

        static Task<string> ActionSheet(Page page, ActionSheetArguments a)
        {
            string answer = Phone.Current.Ask($"[choose] {a.Title}: [{string.Join("] [", a.Buttons)}] [{a.Cancel}]");
            // Any typed text comes back, even text that matches no button, where the real sheet
            // can only return a button's text or cancel.
            return Task.FromResult(string.IsNullOrEmpty(answer) ? a.Cancel : answer);
        }
    }

    /// <summary>A phone with animations turned off: every animation ends at once.</summary>
    class PhoneTicker : Ticker
    {
        public override bool SystemEnabled => false;
    }

    /// <summary>
    /// The handler the phone gives every element: layouts measure and arrange their children, other
    /// views take their requested size, and a navigation page shows the pages it is asked to.
    /// </summary>
    class PhoneHandler : IViewHandler
    {
        public PhoneHandler(IMauiContext context)
        {
            MauiContext = context;
        }

        public IElement VirtualView { get; private set; }
        IView IViewHandler.VirtualView => VirtualView as IView;
        public IMauiContext MauiContext { get; private set; }
        public object PlatformView => VirtualView;
        public bool HasContainer { get; set; }
        public object ContainerView => null;

        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        /// <summary>
        /// Property changes are pushed nowhere: what the screen text shows is read straight from
        /// the elements.
        /// </summary>
        public void UpdateValue(string property) { }
        public void DisconnectHandler() => VirtualView = null;

        public void Invoke(string command, object args = null)
        {
            // Navigation finishes at once with no transition, so the new top page is current for
            // the layout pass that follows the input.
            if (command == "RequestNavigation" && args is NavigationRequest request && VirtualView is IStackNavigation navigation)
            {
                foreach (var page in request.NavigationStack.OfType<Page>())
                {
                    if (page.Handler == null)
                    {
                        page.Handler = new PhoneHandler(MauiContext);
                    }
                }
                navigation.NavigationFinished(request.NavigationStack);
            }
        }

        public Size GetDesiredSize(double widthConstraint, double heightConstraint)
        {
            if (VirtualView is ICrossPlatformLayout layout)
            {
                return layout.CrossPlatformMeasure(widthConstraint, heightConstraint);
            }
            var view = (VisualElement)VirtualView;
            // No native view is measured. A label asks for 8 per character of its text (12
            // characters give 96) and any other view without a request asks for 40 in each
            // direction, capped by the constraint, so sizes differ from a real phone's.
            double width = view.WidthRequest >= 0 ? view.WidthRequest : view is Label label ? 8 * (label.Text?.Length ?? 0) : 40;
            double height = view.HeightRequest >= 0 ? view.HeightRequest : 40;
            return new Size(Math.Min(width, widthConstraint), Math.Min(height, heightConstraint));
        }

        public void PlatformArrange(Rect frame)
        {
            if (VirtualView is ICrossPlatformLayout layout)
            {
                layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
            }
        }
    }
}
