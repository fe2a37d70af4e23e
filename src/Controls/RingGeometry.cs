/*
 * Builds an open arc for a progress ring. It starts at the top of a circle centred in a square
 * canvas and sweeps clockwise by the given percent of a full turn.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace BradaRo.Controls;

public static class RingGeometry
{
    public static Geometry BuildArc(double percent, double radius, double canvasSize)
    {
        // Kept off 0 and 100, where the start and end points would coincide and the arc would draw
        // nothing.
        percent = Math.Clamp(percent, 0.6, 99.4);
        double sweepDeg = (percent / 100.0) * 360.0;
        double startDeg = -90;
        double cx = canvasSize / 2, cy = canvasSize / 2;

        Point PointOnCircle(double degrees)
        {
            double rad = degrees * Math.PI / 180.0;
            return new Point(cx + radius * Math.Cos(rad), cy + radius * Math.Sin(rad));
        }

        var startPoint = PointOnCircle(startDeg);
        var endPoint = PointOnCircle(startDeg + sweepDeg);
        // For example, 75% sweeps 270 degrees, so the large-arc flag is set and the arc takes the
        // long way round.
        var isLargeArc = sweepDeg > 180;

        var figure = new PathFigure { StartPoint = startPoint, IsClosed = false };
        figure.Segments.Add(new ArcSegment(
            endPoint,
            new Size(radius, radius),
            0,
            isLargeArc,
            SweepDirection.Clockwise,
            isStroked: true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }
}
