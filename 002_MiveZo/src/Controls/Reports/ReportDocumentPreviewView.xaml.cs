/*
 * Renders a ReportDocument as a stack of MAUI views inside PreviewHost. The top is a centred
 * header block of logo, shop details, title and subtitle. Below it come a two-column label/value
 * grid for the document's lines and one bordered grid per table section. Setting the bindable
 * Document property triggers RenderDocument, which clears PreviewHost and rebuilds everything, so
 * a null document leaves the preview empty. Cell and border colours are read from app resources
 * for the current light or dark theme at the moment the views are built.
 */
using System.Linq;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controls.Reports;

public partial class ReportDocumentPreviewView : ContentView
{
    /// <summary>
    /// Rendering is driven entirely by this property-changed callback, so assigning the same
    /// document instance again does not rebuild the preview.
    /// </summary>
    public static readonly BindableProperty DocumentProperty =
        BindableProperty.Create(
            nameof(Document),
            typeof(ReportDocument),
            typeof(ReportDocumentPreviewView),
            propertyChanged: OnDocumentChanged);

    public ReportDocument? Document
    {
        get => (ReportDocument?)GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    public ReportDocumentPreviewView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The static callback receives the owner as a BindableObject; the cast holds because the
    /// property is registered with ReportDocumentPreviewView as its declaring type.
    /// </summary>
    private static void OnDocumentChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        ((ReportDocumentPreviewView)bindable).RenderDocument();
    }

    private void RenderDocument()
    {
        // Clearing first makes every render a full rebuild, so views from a previous document
        // never remain alongside the new ones.
        PreviewHost.Children.Clear();

        if (Document is null)
        {
            return;
        }

        // The logo is optional: when no image source comes back for the stored logo data, the
        // header simply starts with the shop name.
        var logo = ImageStorageHelper.CreateImageSource(Document.ShopLogoData);
        if (logo is not null)
        {
            PreviewHost.Children.Add(new Image
            {
                Source = logo,
                HeightRequest = 72,
                MaximumWidthRequest = 240,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center
            });
        }

        // The shop name and report title also go through AddCentered, so a blank value is dropped
        // instead of leaving an empty line.
        AddCentered(Document.ShopName, 16, bold: true);

        if (!string.IsNullOrWhiteSpace(Document.ShopAddress))
        {
            AddCentered(Document.ShopAddress, 12);
        }

        if (!string.IsNullOrWhiteSpace(Document.ShopPhone))
        {
            // The whitespace check above keeps a bare "Ph: " prefix from appearing when there is
            // no phone number.
            AddCentered($"Ph: {Document.ShopPhone}", 12);
        }

        if (!string.IsNullOrWhiteSpace(Document.ShopTaxLine))
        {
            AddCentered(Document.ShopTaxLine, 12);
        }

        if (!string.IsNullOrWhiteSpace(Document.ShopRegLine))
        {
            AddCentered(Document.ShopRegLine, 12);
        }

        AddSpacer(8);
        AddCentered(Document.ReportTitle, 14, bold: true);

        if (!string.IsNullOrWhiteSpace(Document.Subtitle))
        {
            AddCentered(Document.Subtitle, 12);
        }

        AddSpacer(12);

        // The meta grid is added only when there are lines, so an empty document adds no zero-row
        // grid.
        if (Document.Lines.Count > 0)
        {
            PreviewHost.Children.Add(BuildMetaTable(Document.Lines));
        }

        foreach (var table in Document.Tables)
        {
            PreviewHost.Children.Add(BuildDataTable(table));
        }
    }

    /// <summary>
    /// Null or whitespace text adds nothing, and other text is trimmed. Fill width with centred
    /// text alignment keeps wrapped multi-line text centred across the whole preview.
    /// </summary>
    private void AddCentered(string text, double fontSize, bool bold = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        PreviewHost.Children.Add(new Label
        {
            Text = text.Trim(),
            FontSize = fontSize,
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Fill
        });
    }

    private void AddSpacer(double height)
    {
        PreviewHost.Children.Add(new BoxView
        {
            HeightRequest = height,
            Color = Colors.Transparent
        });
    }

    /// <summary>
    /// Column 0 stretches while column 1 sizes to its value, which pushes values against the right
    /// edge. Each line adds one auto-height row at index i, so three lines fill rows 0 to 2.
    /// </summary>
    private static View BuildMetaTable(IReadOnlyList<ReportLine> lines)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 16,
            RowSpacing = 8
        };

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(new Label { Text = line.Label, FontSize = 12 }, 0, i);
            grid.Add(new Label
            {
                Text = line.Value,
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.End
            }, 1, i);
        }

        return grid;
    }

    private View BuildDataTable(ReportTableSection table)
    {
        var stack = new VerticalStackLayout { Spacing = 8 };

        if (!string.IsNullOrWhiteSpace(table.Title))
        {
            stack.Children.Add(new Label
            {
                Text = table.Title,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold
            });
        }

        // The width is the larger of the header count and the first row's cell count. Later rows
        // longer than this are cut off, and shorter ones leave empty cells. For example, 3 headers
        // and a first row of 4 cells give 4 columns, with the fourth header cell left blank.
        var columnCount = Math.Max(
            table.Headers.Count,
            table.Rows.FirstOrDefault()?.Count ?? 0);

        // With neither headers nor rows, only the optional title is returned and no bordered grid
        // is added.
        if (columnCount <= 0)
        {
            return stack;
        }

        var grid = new Grid
        {
            RowSpacing = 0,
            ColumnSpacing = 0
        };

        // All columns get equal star widths regardless of content.
        for (var c = 0; c < columnCount; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        // rowIndex is kept apart from r because the header and any detail rows occupy extra grid
        // rows.
        var rowIndex = 0;

        if (table.Headers.Count > 0)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var c = 0; c < table.Headers.Count && c < columnCount; c++)
            {
                grid.Add(
                    CreateTableCell(
                        table.Headers[c],
                        bold: true,
                        header: true,
                        fontSize: 12),
                    c,
                    rowIndex);
            }

            rowIndex++;
        }

        for (var r = 0; r < table.Rows.Count; r++)
        {
            var row = table.Rows[r];
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            for (var c = 0; c < row.Count && c < columnCount; c++)
            {
                // A headerless table with exactly two columns is treated as key/value pairs and
                // its second column is right-aligned. Every other shape keeps start alignment.
                var alignEnd = table.Headers.Count == 0 && columnCount == 2 && c == 1;
                grid.Add(
                    CreateTableCell(
                        row[c],
                        alignEnd: alignEnd,
                        fontSize: 12),
                    c,
                    rowIndex);
            }

            rowIndex++;

            // RowDetails is matched to Rows by index and may be shorter; a missing or blank entry
            // adds no row. For example, a header, row 0 with a detail, then row 1 puts row 1 at
            // grid row 3.
            var detail = r < table.RowDetails.Count ? table.RowDetails[r] : "";
            if (!string.IsNullOrWhiteSpace(detail))
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var detailCell = CreateTableCell(
                    detail,
                    fontSize: 10);
                grid.Add(detailCell, 0, rowIndex);
                // The detail spans every column so its text can wrap across the full table width.
                Grid.SetColumnSpan(detailCell, columnCount);
                rowIndex++;
            }
        }

        // The outer border uses the same colour keys as the cell strokes so the frame matches the
        // inner lines.
        var border = GetThemeColor("Gray200", "Gray600");
        stack.Children.Add(new Border
        {
            Stroke = border,
            StrokeThickness = 1,
            StrokeShape = new Rectangle(),
            Content = grid
        });

        return stack;
    }

    private static View CreateTableCell(
        string text,
        bool bold = false,
        bool header = false,
        bool alignEnd = false,
        double fontSize = 12)
    {
        // Header cells get a filled background from the theme; data and detail cells stay
        // transparent.
        var background = header
            ? GetThemeColor("Gray200", "Gray700")
            : Colors.Transparent;

        return new Border
        {
            BackgroundColor = background,
            Stroke = GetThemeColor("Gray200", "Gray600"),
            StrokeThickness = 0.5,
            StrokeShape = new Rectangle(),
            Padding = new Thickness(8, 6),
            Content = new Label
            {
                Text = text,
                FontSize = fontSize,
                FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
                HorizontalTextAlignment = alignEnd ? TextAlignment.End : TextAlignment.Start,
                LineBreakMode = LineBreakMode.WordWrap
            }
        };
    }

    /// <summary>
    /// Picks the resource key for the app's requested theme and returns it if it is a Color. A
    /// missing Application, a missing key or a non-Color resource falls back to Gray in dark theme
    /// and LightGray otherwise.
    /// </summary>
    private static Color GetThemeColor(string lightKey, string darkKey)
    {
        var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        var key = isDark ? darkKey : lightKey;

        if (Application.Current?.Resources.TryGetValue(key, out var resource) == true
            && resource is Color color)
        {
            return color;
        }

        return Application.Current?.RequestedTheme == AppTheme.Dark
            ? Colors.Gray
            : Colors.LightGray;
    }
}
