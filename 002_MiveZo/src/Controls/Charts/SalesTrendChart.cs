/*
 * Draws a bar chart of up to seven daily sales entries on a GraphicsView. The nested drawable
 * calls GetItems on every Draw, so the chart keeps no copy of the data. When ItemsSource is
 * replaced, the chart moves its CollectionChanged subscription to the new collection, if it raises
 * that event, and invalidates. Later changes inside that collection also invalidate, so the view
 * redraws from its current contents.
 */
using System.Collections;
using System.Collections.Specialized;
using Microsoft.Maui.Graphics;
using MiveZo.DS.Entities;

namespace MiveZo.Controls.Charts;

public sealed class SalesTrendChart : GraphicsView
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource),
        typeof(IEnumerable),
        typeof(SalesTrendChart),
        default(IEnumerable),
        BindingMode.OneWay,
        propertyChanged: OnItemsSourceChanged);

    /// <summary>
    /// The collection currently subscribed to, kept so its handler can be detached when ItemsSource
    /// changes; otherwise an old collection would keep invalidating this chart.
    /// </summary>
    private INotifyCollectionChanged? observedCollection;

    public SalesTrendChart()
    {
        HeightRequest = 220;
        MinimumHeightRequest = 180;
        Drawable = new SalesTrendDrawable(this);
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>
    /// Entries that are not DashboardSalesDay are dropped before the limit is applied, so nine days
    /// plus one other object still yield the first seven days. A null source gives an empty list,
    /// which Draw shows as the no-data text.
    /// </summary>
    private IReadOnlyList<DashboardSalesDay> GetItems()
    {
        return ItemsSource?.Cast<object>().OfType<DashboardSalesDay>().Take(7).ToList()
               ?? new List<DashboardSalesDay>();
    }

    private static void OnItemsSourceChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var chart = (SalesTrendChart)bindable;
        chart.ObserveCollection(newValue as INotifyCollectionChanged);
        chart.Invalidate();
    }

    /// <summary>
    /// Detaches from the previous collection before attaching the new one; a null or non-observable
    /// source leaves nothing subscribed.
    /// </summary>
    private void ObserveCollection(INotifyCollectionChanged? collection)
    {
        if (observedCollection != null)
            observedCollection.CollectionChanged -= OnCollectionChanged;

        observedCollection = collection;

        if (observedCollection != null)
            observedCollection.CollectionChanged += OnCollectionChanged;
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Invalidate();
    }

    private sealed class SalesTrendDrawable : IDrawable
    {
        private readonly SalesTrendChart owner;

        public SalesTrendDrawable(SalesTrendChart owner)
        {
            this.owner = owner;
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
    {

        var items = owner.GetItems();
        var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        var barColor = Color.FromArgb("#2563EB");
        var grid = Color.FromArgb(isDark ? "#374151" : "#E5E7EB");
        var text = Color.FromArgb(isDark ? "#F3F4F6" : "#111827");
        var subtleText = Color.FromArgb(isDark ? "#9CA3AF" : "#6B7280");

        canvas.Antialias = true;
        canvas.FontColor = text;

        if (items.Count == 0)
        {
            canvas.FontSize = 13;
            canvas.DrawString("No sales data", dirtyRect, HorizontalAlignment.Center, VerticalAlignment.Center);
            return;
        }

        const float left = 8;
        const float top = 22;
        const float bottom = 48;
        const float right = 8;
        // Margins leave room for the value labels above and the two label rows below; the floor of
        // 40 keeps the plot size positive in small views.
        var plotHeight = Math.Max(40, dirtyRect.Height - top - bottom);
        var plotWidth = Math.Max(40, dirtyRect.Width - left - right);

        canvas.StrokeColor = grid;
        canvas.StrokeSize = 1;
        // Four grid lines: at the top, at one and two thirds, and at the baseline.
        for (var i = 0; i <= 3; i++)
        {
            var y = top + (plotHeight * i / 3);
            canvas.DrawLine(left, y, left + plotWidth, y);
        }

        // Each item gets an equal slot. With a 300-wide plot and 7 items, a slot is about 42.9
        // wide and the bar 24 wide, centred in its slot.
        var slotWidth = plotWidth / items.Count;
        var barWidth = Math.Clamp(slotWidth * 0.56f, 16f, 44f);

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // RelativeValue is clamped to 0..1. Any positive total is raised to at least 4% of the
            // plot height so that small days stay visible, while a zero or negative total draws no
            // bar.
            var ratio = Math.Clamp((float)item.RelativeValue, 0, 1);
            var visibleRatio = item.SalesTotal > 0 ? Math.Max(ratio, 0.04f) : 0;
            var barHeight = plotHeight * visibleRatio;
            var x = left + (slotWidth * i) + ((slotWidth - barWidth) / 2);
            var y = top + plotHeight - barHeight;

            if (barHeight > 0)
            {
                canvas.FillColor = barColor;
                canvas.FillRoundedRectangle(x, y, barWidth, barHeight, 5);
            }

            // Reset on each pass because the bill-count row below leaves the subtle colour set.
            canvas.FontColor = text;
            canvas.FontSize = 11;
            // The amount label sits just above the bar, or at the baseline when there is no bar.
            // It is widened by 20% of the slot on each side and clamped so it never starts above
            // the canvas top.
            canvas.DrawString(
                CompactAmount(item.SalesTotal),
                x - (slotWidth * 0.2f),
                Math.Max(0, y - 19),
                barWidth + (slotWidth * 0.4f),
                18,
                HorizontalAlignment.Center,
                VerticalAlignment.Center);

            canvas.FontSize = 12;
            canvas.DrawString(item.DayLabel, left + (slotWidth * i), top + plotHeight + 4, slotWidth, 18, HorizontalAlignment.Center, VerticalAlignment.Center);

            canvas.FontColor = subtleText;
            canvas.FontSize = 9;
            canvas.DrawString($"{item.BillCount} bill{(item.BillCount == 1 ? "" : "s")}", left + (slotWidth * i), top + plotHeight + 22, slotWidth, 16, HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }

        /// <summary>
        /// Abbreviates by magnitude with one decimal: 1500 gives 1.5K and 2345678 gives 2.3M. Below
        /// 1000 up to two decimals are kept, so 12.5 stays 12.5.
        /// </summary>
        private static string CompactAmount(double value)
        {
            var absolute = Math.Abs(value);
            if (absolute >= 1000000)
            {
                return $"{value / 1000000:0.#}M";
            }
            if (absolute >= 1000)
            {
                return $"{value / 1000:0.#}K";
            }
            return value.ToString("0.##");
        }
    }
}
