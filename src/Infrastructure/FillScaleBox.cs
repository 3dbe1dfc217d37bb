using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Lays its child out at its natural size and stretches that picture to fill the box, each axis on
/// its own (a Viewbox with Stretch Fill that also takes whatever space its parent offers).
/// </summary>
public sealed class FillScaleBox : Decorator
{
    private readonly ScaleTransform _scale = new();

    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null) return new Size();
        Child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var natural = Child.DesiredSize;
        // Where the parent gives a bound the box takes all of it; unbounded, the child's own size.
        return new Size(double.IsInfinity(constraint.Width) ? natural.Width : constraint.Width,
            double.IsInfinity(constraint.Height) ? natural.Height : constraint.Height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (Child is null) return arrangeSize;
        var natural = Child.DesiredSize;
        _scale.ScaleX = natural.Width > 0 ? arrangeSize.Width / natural.Width : 1;
        _scale.ScaleY = natural.Height > 0 ? arrangeSize.Height / natural.Height : 1;
        Child.RenderTransform = _scale;
        Child.Arrange(new Rect(natural));
        return arrangeSize;
    }
}
