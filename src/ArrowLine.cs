using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lanverix;

/// <summary>A straight line with an open two-stroke arrow head at (X2, Y2); WPF's Line is sealed.</summary>
public sealed class ArrowLine : Shape
{
    private const FrameworkPropertyMetadataOptions Affects =
        FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender;

    public static readonly DependencyProperty X1Property = DependencyProperty.Register(nameof(X1), typeof(double), typeof(ArrowLine), new FrameworkPropertyMetadata(0.0, Affects));
    public static readonly DependencyProperty Y1Property = DependencyProperty.Register(nameof(Y1), typeof(double), typeof(ArrowLine), new FrameworkPropertyMetadata(0.0, Affects));
    public static readonly DependencyProperty X2Property = DependencyProperty.Register(nameof(X2), typeof(double), typeof(ArrowLine), new FrameworkPropertyMetadata(0.0, Affects));
    public static readonly DependencyProperty Y2Property = DependencyProperty.Register(nameof(Y2), typeof(double), typeof(ArrowLine), new FrameworkPropertyMetadata(0.0, Affects));

    public double X1 { get => (double)GetValue(X1Property); set => SetValue(X1Property, value); }
    public double Y1 { get => (double)GetValue(Y1Property); set => SetValue(Y1Property, value); }
    public double X2 { get => (double)GetValue(X2Property); set => SetValue(X2Property, value); }
    public double Y2 { get => (double)GetValue(Y2Property); set => SetValue(Y2Property, value); }

    protected override Geometry DefiningGeometry
    {
        get
        {
            var start = new Point(X1, Y1);
            var tip = new Point(X2, Y2);
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(start, false, false);
                ctx.LineTo(tip, true, true);
                var dir = tip - start;
                if (dir.Length > 0)
                {
                    dir.Normalize();
                    // The head grows with the stroke: 3 × thickness plus a fixed 6, at ±30°.
                    double len = 6 + StrokeThickness * 3;
                    var back = dir * -len;
                    var left = new Matrix(); left.Rotate(30);
                    var right = new Matrix(); right.Rotate(-30);
                    ctx.BeginFigure(tip + back * left, false, false);
                    ctx.LineTo(tip, true, true);
                    ctx.LineTo(tip + back * right, true, true);
                }
            }
            geometry.Freeze();
            return geometry;
        }
    }
}
