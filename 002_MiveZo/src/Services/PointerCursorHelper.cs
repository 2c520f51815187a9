using Microsoft.Maui.Controls;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
#endif
using System.Reflection;

namespace MiveZo.Services;

public static class PointerCursorHelper
{
    public static void SetHandCursor(View view)
    {
        ArgumentNullException.ThrowIfNull(view, nameof(view));
        view.HandlerChanged += (_, _) => ApplyHandCursor(view);
        if (view.Handler is not null)
            ApplyHandCursor(view);
    }

    private static void ApplyHandCursor(View view)
    {
#if WINDOWS
        if (view.Handler?.PlatformView is not UIElement platformView)
            return;

        var property = typeof(UIElement).GetProperty("ProtectedCursor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        property?.SetValue(platformView, InputSystemCursor.Create(InputSystemCursorShape.Hand));
#endif
    }
}
