/*
 * Builds fixed vector icons for a bottom navigation bar as MAUI path geometries. Each icon is
 * built once by its static property initializer and then reused. Shapes are point lists in
 * coordinates between 3 and 20. Helpers turn each list into a straight-line figure, either open or
 * closed, or into a small round dot, and Combine gathers an icon's figures into one PathGeometry.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace MiveZo.Controls;

internal static class MobileBottomNavIcons
{
    /// <summary>
    /// One closed outline: the roof peak at (12,3), the walls, and a door notch between (9,14) and
    /// (15,14). Closing the figure draws the final edge from (20,10) back to the peak.
    /// </summary>
    public static Geometry Home { get; } = Combine(
        Closed(
            new Point(12, 3),
            new Point(4, 10),
            new Point(4, 20),
            new Point(9, 20),
            new Point(9, 14),
            new Point(15, 14),
            new Point(15, 20),
            new Point(20, 20),
            new Point(20, 10)));

    public static Geometry Billing { get; } = Combine(
        Closed(
            new Point(6, 4),
            new Point(18, 4),
            new Point(18, 20),
            new Point(6, 20)),
        Closed(
            new Point(8, 7),
            new Point(16, 7),
            new Point(16, 9),
            new Point(8, 9)),
        Open(
            new Point(8, 12),
            new Point(16, 12)),
        Open(
            new Point(8, 15),
            new Point(13, 15)));

    public static Geometry Inventory { get; } = Combine(
        Closed(
            new Point(4, 10),
            new Point(12, 6),
            new Point(20, 10),
            new Point(12, 14)),
        Open(
            new Point(4, 15),
            new Point(12, 19),
            new Point(20, 15)));

    /// <summary>
    /// Each bar is an open figure, so its bottom edge at y=18 is left undrawn.
    /// </summary>
    public static Geometry Reports { get; } = Combine(
        Open(
            new Point(6, 18),
            new Point(6, 10),
            new Point(9, 10),
            new Point(9, 18)),
        Open(
            new Point(11, 18),
            new Point(11, 6),
            new Point(14, 6),
            new Point(14, 18)),
        Open(
            new Point(16, 18),
            new Point(16, 12),
            new Point(19, 12),
            new Point(19, 18)));

    public static Geometry More { get; } = Combine(
        Dot(6, 12),
        Dot(12, 12),
        Dot(18, 12));

    private static Geometry Combine(params PathFigure[] figures)
    {
        var geometry = new PathGeometry();
        foreach (PathFigure figure in figures)
        {
            geometry.Figures.Add(figure);
        }

        return geometry;
    }

    private static PathFigure Closed(params Point[] points)
    {
        return Open(points, closed: true);
    }

    private static PathFigure Open(params Point[] points)
    {
        return Open(points, closed: false);
    }

    /// <summary>
    /// The first point becomes StartPoint and each later point adds a LineSegment. An empty array
    /// throws on points[0], and a single point yields a figure with no segments.
    /// </summary>
    private static PathFigure Open(Point[] points, bool closed)
    {
        var figure = new PathFigure
        {
            StartPoint = points[0],
            IsClosed = closed,
        };

        for (int i = 1; i < points.Length; i++)
        {
            figure.Segments.Add(new LineSegment(points[i]));
        }

        return figure;
    }

    /// <summary>
    /// Two clockwise half-circle arcs of radius 1.1 run to the opposite side and back, giving a
    /// full circle centred on (x,y). For example, Dot(6,12) goes from (4.9,12) to (7.1,12) and
    /// returns.
    /// </summary>
    private static PathFigure Dot(double x, double y)
    {
        return new PathFigure
        {
            StartPoint = new Point(x - 1.1, y),
            IsClosed = true,
            Segments =
            [
                new ArcSegment
                {
                    Point = new Point(x + 1.1, y),
                    Size = new Size(1.1, 1.1),
                    SweepDirection = SweepDirection.Clockwise,
                },
                new ArcSegment
                {
                    Point = new Point(x - 1.1, y),
                    Size = new Size(1.1, 1.1),
                    SweepDirection = SweepDirection.Clockwise,
                },
            ],
        };
    }
}
