/*
 * A bindable status banner control. Setting Message raises a change notification for the computed
 * HasMessage, so bindings to it refresh. Toggling IsCompact rewrites BannerPadding and
 * MessageLineBreakMode to either a compact pair or a default pair. IsError and IsBold are plain
 * bindable flags with no effect in this code.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Common;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class StatusMessageView : ContentView
{
    /// <summary>
    /// HasMessage has no bindable property of its own, so this callback is what tells bindings that
    /// it may have changed.
    /// </summary>
    public static readonly BindableProperty MessageProperty = BindableProperty.Create(
        nameof(Message),
        typeof(string),
        typeof(StatusMessageView),
        string.Empty,
        BindingMode.OneWay,
        propertyChanged: (bindable, _, _) => ((StatusMessageView)bindable).OnPropertyChanged(nameof(HasMessage)));

    public static readonly BindableProperty IsErrorProperty = BindableProperty.Create(
        nameof(IsError),
        typeof(bool),
        typeof(StatusMessageView),
        false);

    public static readonly BindableProperty IsBoldProperty = BindableProperty.Create(
        nameof(IsBold),
        typeof(bool),
        typeof(StatusMessageView),
        false);

    public static readonly BindableProperty IsCompactProperty = BindableProperty.Create(
        nameof(IsCompact),
        typeof(bool),
        typeof(StatusMessageView),
        false,
        propertyChanged: (bindable, _, _) => ((StatusMessageView)bindable).ApplyCompactPresentation());

    /// <summary>
    /// ApplyCompactPresentation overwrites this whenever IsCompact changes, replacing any value a
    /// caller assigned.
    /// </summary>
    public static readonly BindableProperty BannerPaddingProperty = BindableProperty.Create(
        nameof(BannerPadding),
        typeof(Thickness),
        typeof(StatusMessageView),
        new Thickness(12, 8));

    public static readonly BindableProperty MessageLineBreakModeProperty = BindableProperty.Create(
        nameof(MessageLineBreakMode),
        typeof(LineBreakMode),
        typeof(StatusMessageView),
        LineBreakMode.WordWrap);

    public StatusMessageView()
    {
        InitializeComponent();
        // Runs after InitializeComponent so the loaded markup gets the padding and line mode that
        // match the initial IsCompact value.
        ApplyCompactPresentation();
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool IsError
    {
        get => (bool)GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    public bool IsBold
    {
        get => (bool)GetValue(IsBoldProperty);
        set => SetValue(IsBoldProperty, value);
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    public Thickness BannerPadding
    {
        get => (Thickness)GetValue(BannerPaddingProperty);
        set => SetValue(BannerPaddingProperty, value);
    }

    public LineBreakMode MessageLineBreakMode
    {
        get => (LineBreakMode)GetValue(MessageLineBreakModeProperty);
        set => SetValue(MessageLineBreakModeProperty, value);
    }

    /// <summary>
    /// Null, empty or whitespace-only text counts as no message.
    /// </summary>
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

    /// <summary>
    /// Compact mode uses padding 10,6 and truncates the end of the text instead of wrapping.
    /// Otherwise it uses padding 12,8 with word wrap, matching the property defaults.
    /// </summary>
    private void ApplyCompactPresentation()
    {
        if (IsCompact)
        {
            BannerPadding = new Thickness(10, 6);
            MessageLineBreakMode = LineBreakMode.TailTruncation;
            return;
        }

        BannerPadding = new Thickness(12, 8);
        MessageLineBreakMode = LineBreakMode.WordWrap;
    }
}
