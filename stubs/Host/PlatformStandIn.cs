// Stands in for the WinUI host's part (002_MiveZo/src/WinUI/app.windows.cs): what MAUI's WinUI
// platform does when it starts the app and attaches its window - the application and window
// handlers and their MauiContexts (the app's services plus what the platform adds: the UI dispatcher
// and the dialog functions MAUI asks for), the window's alert subscription, and enabling and loading
// the pages shown in the window. Nothing is drawn.
namespace MiveZo.Host
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Controls.Internals;
    using Microsoft.Maui.Dispatching;

    /// <summary>
    /// The services a platform MauiContext serves: the app's own, plus the UI dispatcher and the keyed
    /// dialog functions ("Microsoft.Maui.Controls.DisplayAlert", "...DisplayActionSheet").
    /// </summary>
    internal sealed class PlatformServiceProvider : IServiceProvider, IKeyedServiceProvider
    {
        private readonly IServiceProvider _inner;
        private readonly IDispatcher _dispatcher;

        public PlatformServiceProvider(IServiceProvider inner, IDispatcher dispatcher)
        {
            _inner = inner;
            _dispatcher = dispatcher;
        }

        public object? GetService(Type serviceType)
        {
            if (serviceType == typeof(IDispatcher))
            {
                return _dispatcher;
            }

            if (serviceType == typeof(IServiceProvider) || serviceType == typeof(IKeyedServiceProvider))
            {
                return this;
            }

            return _inner.GetService(serviceType);
        }

        public object? GetKeyedService(Type serviceType, object? serviceKey)
        {
            var own = Own(serviceType, serviceKey);
            if (own is not null)
            {
                return own;
            }

            return _inner is IKeyedServiceProvider keyed ? keyed.GetKeyedService(serviceType, serviceKey) : null;
        }

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        {
            var own = Own(serviceType, serviceKey);
            if (own is not null)
            {
                return own;
            }

            if (_inner is IKeyedServiceProvider keyed)
            {
                return keyed.GetRequiredKeyedService(serviceType, serviceKey);
            }

            throw new InvalidOperationException($"No keyed service for type '{serviceType}' and key '{serviceKey}'.");
        }

        private static object? Own(Type serviceType, object? serviceKey)
        {
            if (serviceKey is not string key)
            {
                return null;
            }

            if (key == DialogStandIn.DisplayAlertKey && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>))
            {
                return DialogStandIn.DisplayAlert;
            }

            if (key == DialogStandIn.DisplayActionSheetKey && serviceType == typeof(Func<Page, ActionSheetArguments, Task<string>>))
            {
                return DialogStandIn.DisplayActionSheet;
            }

            return null;
        }
    }

    /// <summary>What a platform handler is to MAUI, with no platform view behind it.</summary>
    internal sealed class StandInHandler : IElementHandler
    {
        private readonly Action<IElement>? _connected;

        /// <param name="platformViewName">Stands as the platform object (a WinUI window / application), of which headless there is none.</param>
        /// <param name="connected">
        /// Runs when MAUI connects the handler to its element (SetVirtualView, once the element's Handler
        /// is set and before its HandlerChanged event), as a platform handler connects there.
        /// </param>
        public StandInHandler(IMauiContext context, string platformViewName, Action<IElement>? connected = null)
        {
            MauiContext = context;
            PlatformView = platformViewName;
            _connected = connected;
        }

        public object? PlatformView { get; private set; }

        public IElement? VirtualView { get; private set; }

        public IMauiContext? MauiContext { get; private set; }

        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;

        public void SetVirtualView(IElement view)
        {
            VirtualView = view;
            _connected?.Invoke(view);
        }

        public void UpdateValue(string property)
        {
        }

        public void Invoke(string command, object? args)
        {
        }

        public void DisconnectHandler()
        {
            VirtualView = null;
            PlatformView = null;
        }
    }

    /// <summary>The internal MAUI members the platform uses, reached by reflection (checked on Microsoft.Maui.Controls 10.0.100).</summary>
    internal static class MauiInternals
    {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // VisualElement.SendLoaded(): private in 10.0.100 (SendLoaded(bool) beside it).
        private static readonly MethodInfo SendLoadedMethod = typeof(VisualElement).GetMethod("SendLoaded", Instance, null, Type.EmptyTypes, null)
            ?? throw new MissingMethodException(nameof(VisualElement), "SendLoaded()");

        // Window.AlertManager: internal IAlertManager (an AlertManager with public Subscribe()).
        private static readonly PropertyInfo AlertManagerProperty = typeof(Window).GetProperty("AlertManager", Instance)
            ?? throw new MissingMemberException(nameof(Window), "AlertManager");

        // VisualElement.IsLoadedFired: internal bool.
        private static readonly PropertyInfo IsLoadedFiredProperty = typeof(VisualElement).GetProperty("IsLoadedFired", Instance)
            ?? throw new MissingMemberException(nameof(VisualElement), "IsLoadedFired");

        /// <summary>AlertManager.Subscribe() unless it is subscribed (its public Subscription is set).</summary>
        public static void SubscribeAlertManager(Window window)
        {
            var manager = AlertManagerProperty.GetValue(window) ?? throw new InvalidOperationException("The window has no AlertManager.");
            if (manager.GetType().GetProperty("Subscription", Instance)?.GetValue(manager) is not null)
            {
                return;
            }

            var subscribe = manager.GetType().GetMethod("Subscribe", Instance, null, Type.EmptyTypes, null)
                ?? throw new MissingMethodException(manager.GetType().FullName, "Subscribe()");
            subscribe.Invoke(manager, null);
        }

        // Page.FlushPendingActions(object, EventArgs): private; runs what the page held back while not platform-enabled.
        private static readonly MethodInfo FlushPendingActionsMethod = typeof(Page).GetMethod("FlushPendingActions", Instance, null, new[] { typeof(object), typeof(EventArgs) }, null)
            ?? throw new MissingMethodException(nameof(Page), "FlushPendingActions(object, EventArgs)");

        public static void FlushPendingActions(Page page)
        {
            try
            {
                FlushPendingActionsMethod.Invoke(page, new object?[] { null, EventArgs.Empty });
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                HeadlessHost.ReportUnhandled(ex.InnerException);
            }
        }

        public static bool IsLoadedFired(VisualElement element) => (bool)IsLoadedFiredProperty.GetValue(element)!;

        public static void SendLoaded(VisualElement element) => Invoke(SendLoadedMethod, element);

        private static void Invoke(MethodInfo method, object target)
        {
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // A Loaded handler that throws is an unhandled UI exception, as on the platform.
                HeadlessHost.ReportUnhandled(ex.InnerException);
            }
        }
    }

    /// <summary>
    /// What the platform handler does for a page shown in the window: sets IsPlatformEnabled (until
    /// then MAUI holds back its alerts), keeps the window's alert subscription, and raises Loaded
    /// where MAUI has not. Views need nothing more: on plain net10.0 MAUI raises Loaded / Unloaded
    /// itself when an element with such handlers gets or loses a window (VisualElement.IsLoaded is
    /// Window != null there) - for the app's first page that is inside its CreateWindow.
    /// </summary>
    internal sealed class PageAttacher
    {
        private readonly Window _window;

        public PageAttacher(Window window)
        {
            _window = window;
            window.DescendantAdded += OnDescendantAdded;
        }

        public void Detach() => _window.DescendantAdded -= OnDescendantAdded;

        /// <summary>IsPlatformEnabled on the pages already in the window (its page and the pages inside it).</summary>
        public void EnableAll() => ForEachPage(_window.Page, Enable);

        /// <summary>Loaded on the pages already in the window, where MAUI has not raised it.</summary>
        public void LoadAll() => ForEachPage(_window.Page, Load);

        private void OnDescendantAdded(object? sender, ElementEventArgs e)
        {
            if (e.Element is not Page page)
            {
                return;
            }

            // A new page of the window: MAUI drops the alert subscription when the window's page
            // changes and renews it when the new page's platform handler arrives - here, at once.
            if (ReferenceEquals(page, _window.Page) && _window.Handler is not null)
            {
                MauiInternals.SubscribeAlertManager(_window);
            }

            Enable(page);
            Load(page);
        }

        private static void ForEachPage(Element? element, Action<Page> action)
        {
            if (element is null)
            {
                return;
            }

            if (element is Page page)
            {
                action(page);
            }

            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                ForEachPage(child, action);
            }
        }

        private static void Enable(Page page)
        {
            if (!page.IsPlatformEnabled)
            {
                page.IsPlatformEnabled = true;
            }

            // Headless MAUI raises Loaded as soon as a page gets its window - inside the app's
            // CreateWindow, before the page is enabled - so alerts asked for there wait in the page's
            // pending actions; the platform would have shown them, so they go out now.
            MauiInternals.FlushPendingActions(page);
        }

        private static void Load(Page page)
        {
            if (page.Window is not null && !MauiInternals.IsLoadedFired(page))
            {
                MauiInternals.SendLoaded(page);
            }
        }
    }
}
