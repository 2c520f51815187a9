/*
 * Defines the bindable properties of a grid control that lists service transaction lines, and
 * builds the row layout for one line. Each property is backed by a static BindableProperty, so
 * callers can bind the items, the commands, the selection and a column caption. Each row's fields
 * bind to the line it shows. Its tap and Remove button bind to this control's commands and pass
 * that line as the command parameter.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MiveZo.DS.Entities;
using System.Collections;
using System.Windows.Input;

namespace MiveZo.Controls;

public partial class ServiceTransactionGrid : ContentView
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource),
        typeof(IEnumerable),
        typeof(ServiceTransactionGrid));

    public static readonly BindableProperty RemoveCommandProperty = BindableProperty.Create(
        nameof(RemoveCommand),
        typeof(ICommand),
        typeof(ServiceTransactionGrid));

    public static readonly BindableProperty SelectLineCommandProperty = BindableProperty.Create(
        nameof(SelectLineCommand),
        typeof(ICommand),
        typeof(ServiceTransactionGrid));

    /// <summary>
    /// The default mode is TwoWay, so a bound SelectedLine on a view model follows changes made by
    /// the control without the binding asking for it. The default value is null.
    /// </summary>
    public static readonly BindableProperty SelectedLineProperty = BindableProperty.Create(
        nameof(SelectedLine),
        typeof(ServiceTransactionLine),
        typeof(ServiceTransactionGrid),
        null,
        BindingMode.TwoWay);

    /// <summary>
    /// Defaults to "Tax %" when no value is set or bound.
    /// </summary>
    public static readonly BindableProperty LineTaxColumnLabelProperty = BindableProperty.Create(
        nameof(LineTaxColumnLabel),
        typeof(string),
        typeof(ServiceTransactionGrid),
        "Tax %");

    public IEnumerable ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public ICommand RemoveCommand
    {
        get => (ICommand)GetValue(RemoveCommandProperty);
        set => SetValue(RemoveCommandProperty, value);
    }

    public ICommand SelectLineCommand
    {
        get => (ICommand)GetValue(SelectLineCommandProperty);
        set => SetValue(SelectLineCommandProperty, value);
    }

    public ServiceTransactionLine SelectedLine
    {
        get => (ServiceTransactionLine)GetValue(SelectedLineProperty);
        set => SetValue(SelectedLineProperty, value);
    }

    public string LineTaxColumnLabel
    {
        get => (string)GetValue(LineTaxColumnLabelProperty);
        set => SetValue(LineTaxColumnLabelProperty, value);
    }

    // Row layout for a single service line.
    private DataTemplate CreateLineTemplate() => new DataTemplate(() =>
    {
        // There are eight columns, one per control placed below, in indexes 0 to 7. Seven are
        // star-sized in the ratio 1:2:1:1:1:1:1, or eight units in all, so the name column gets
        // 2/8 of the width left after the Auto-sized Remove column and the 7 gaps of 4 (28 in
        // total).
        var row = new Grid
        {
            ColumnSpacing = 4,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        var select = new TapGestureRecognizer();
        // The source is set to this control because the row's own binding context is the line
        // item. Without the source, the command path would be looked up on the line instead of on
        // the control.
        select.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(SelectLineCommand), source: this));
        // The path "." passes the whole line object that the row is bound to as the command
        // parameter.
        select.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        row.GestureRecognizers.Add(select);

        var serviceType = new Entry();
        // Type, name and quantity use TwoWay bindings, so edits in the row are written back to the
        // line. The rate, amount and tax labels only display text values read from the line.
        serviceType.SetBinding(Entry.TextProperty, new Binding(nameof(ServiceTransactionLine.ServiceTypeId), BindingMode.TwoWay));
        row.Add(serviceType, 0, 0);

        var serviceName = new Entry();
        serviceName.SetBinding(Entry.TextProperty, new Binding(nameof(ServiceTransactionLine.ServiceName), BindingMode.TwoWay));
        row.Add(serviceName, 1, 0);

        var rate = new Label { VerticalOptions = LayoutOptions.Center };
        rate.SetBinding(Label.TextProperty, new Binding(nameof(ServiceTransactionLine.RateText)));
        row.Add(rate, 2, 0);

        // The Numeric keyboard only changes the on-screen keyboard, and the value still reaches
        // QtyText as text.
        var qty = new Entry { Keyboard = Keyboard.Numeric };
        qty.SetBinding(Entry.TextProperty, new Binding(nameof(ServiceTransactionLine.QtyText), BindingMode.TwoWay));
        row.Add(qty, 3, 0);

        var amount = new Label { VerticalOptions = LayoutOptions.Center };
        amount.SetBinding(Label.TextProperty, new Binding(nameof(ServiceTransactionLine.AmountText)));
        row.Add(amount, 4, 0);

        var taxRate = new Label { VerticalOptions = LayoutOptions.Center };
        taxRate.SetBinding(Label.TextProperty, new Binding(nameof(ServiceTransactionLine.TaxRateText)));
        row.Add(taxRate, 5, 0);

        var totalTax = new Label { VerticalOptions = LayoutOptions.Center };
        totalTax.SetBinding(Label.TextProperty, new Binding(nameof(ServiceTransactionLine.TotalTaxText)));
        row.Add(totalTax, 6, 0);

        var remove = new Button { Text = "Remove" };
        // As with the tap gesture, the command comes from the control and the parameter is the
        // line, so the handler knows which line to remove.
        remove.SetBinding(Button.CommandProperty, new Binding(nameof(RemoveCommand), source: this));
        remove.SetBinding(Button.CommandParameterProperty, new Binding("."));
        row.Add(remove, 7, 0);

        return row;
    });
}
