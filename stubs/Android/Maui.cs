// Stand-in for MAUI's Android layer, not MetaMaxx's code: what MauiApplication and
// MauiAppCompatActivity do on a phone, building the app and showing its window's page.
using Android.OS;
using Android.Runtime;
using AndroidStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace Microsoft.Maui;

public abstract class MauiApplication : Android.App.Application, IPlatformApplication
{
    protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
    {
    }

    public IServiceProvider Services { get; private set; } = null!;

    public IApplication Application { get; private set; } = null!;

    protected abstract MauiApp CreateMauiApp();

    public override void OnCreate()
    {
        IPlatformApplication.Current = this;
        Services = CreateMauiApp().Services;
        Application = Services.GetRequiredService<IApplication>();
        base.OnCreate();
    }
}

public class MauiAppCompatActivity : Android.App.Activity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        var platformApplication = IPlatformApplication.Current!;
        var context = new MauiContext(new ActivityServices(platformApplication.Services));
        var window = (Window)platformApplication.Application.CreateWindow(new ActivationState(context));
        ShowOnScreen(window, new WindowHandler(), context);
        var page = window.Page!;
        ShowOnScreen(page, new PageHandler(), context);
        if (page is Shell shell)
        {
            // What the shell renderer does: make the current content's page and show it.
            page = ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            ShowOnScreen(page, new PageHandler(), context);
        }
        page.SendAppearing();
    }

    private static void ShowOnScreen(Element element, IElementHandler handler, IMauiContext context)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    /// <summary>
    /// These handlers give the window and its pages a bare object as their platform element.
    /// Nothing is drawn, and the empty mappers apply no properties, unlike MAUI on Android, which
    /// creates native views and maps properties onto them.
    /// </summary>
    private sealed class WindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow>())
    {
        protected override object CreatePlatformElement() => new object();
    }

    private sealed class PageHandler() : ViewHandler<IView, object>(new PropertyMapper<IView>())
    {
        protected override object CreatePlatformView() => new object();
    }

    /// <summary>
    /// The app's services, plus the phone's alert dialog where MAUI looks for it.
    /// </summary>
    private sealed class ActivityServices(IServiceProvider services) : IKeyedServiceProvider
    {
        private const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";

        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey)
        {
            if (DisplayAlertKey.Equals(serviceKey))
            {
                return new Func<Page, AlertArguments, Task<bool>>(Phone.Current.ShowAlert);
            }
            return ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);
        }

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        {
            return GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType} keyed {serviceKey}.");
        }
    }
}
