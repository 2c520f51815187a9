/*
 * Keeps an editable list of service lines and recomputes each line's tax, taxable and net amounts,
 * plus a grand net total. Commands and AddLines change Lines, then RefreshTotals parses each
 * line's text fields, passes them to ServiceTransactionMath.Compute and writes the results back.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controls;

/// <summary>
/// Lightweight editor for service-only transactions:
/// plain rows with Entry cells and add/delete buttons.
/// </summary>
public partial class ServiceTransactionGrid : ContentView
{
    public bool IsQuotation
    {
        get => (bool)GetValue(IsQuotationProperty);
        set => SetValue(IsQuotationProperty, value);
    }

    public static readonly BindableProperty IsQuotationProperty =
        BindableProperty.Create(nameof(IsQuotation), typeof(bool),
            typeof(ServiceTransactionGrid), false);

    /// <summary>
    /// Typed as IList but backed by an ObservableCollection, so adds and removes notify bound
    /// views.
    /// </summary>
    public IList<ServiceTransactionLine> Lines { get; } = new ObservableCollection<ServiceTransactionLine>();

    public ICommand AddLineCom { get; }
    public ICommand DeleteLineCom { get; }

    public ServiceTransactionGrid()
    {
        InitializeComponent();
        AddLineCom    = new Command(AddLine);
        // A parameter that is not a ServiceTransactionLine is ignored.
        DeleteLineCom = new Command(item =>
        {
            if (item is ServiceTransactionLine line) { Lines.Remove(line); RefreshTotals(); }
        });
    }

    /// <summary>The Add Services flyout's selected list arrives here.</summary>
    public void AddLines(IEnumerable<ServiceTransactionLine> picked)
    {
        foreach (var line in picked) Lines.Add(line);
        RefreshTotals();
    }

    /// <summary>
    /// Adds a blank line without recomputing totals.
    /// </summary>
    private void AddLine() => Lines.Add(new ServiceTransactionLine());

    private void OnLineCompleted(object? sender, EventArgs e) => RefreshTotals();

    public void RefreshTotals()
    {
        decimal total = 0.0M;
        foreach (var line in Lines)
        {
            // A failed parse leaves the value at zero, so an empty quantity computes with qty 0.
            decimal.TryParse(line.QtyText, out decimal qty);
            decimal.TryParse(line.TaxRateText, out decimal rate);
            decimal.TryParse(line.AmountText, out decimal amount);
            var t = ServiceTransactionMath.Compute(qty, rate, amount);
            line.TaxAmount = t.Tax;
            line.Taxable   = t.Taxable;
            line.Total     = t.NetTotal;
            total += t.NetTotal;
        }

        net.Text = total.ToString("N2");
        // Runs after the totals loop, so every line's text shows its freshly computed Total.
        foreach (var line in Lines) line.NetTotalText = line.Total.ToString("N2");
    }
}
