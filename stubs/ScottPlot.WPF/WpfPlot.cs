// Stand-in for ScottPlot.WPF (the WPF control package of ScottPlot, not served here): the WpfPlot control
// the window uses. It renders ScottPlot's Plot with ScottPlot's own API to a PNG at the control's size and
// shows it as an ImageSource, on Refresh and on resize; mouse input goes to ScottPlot's UserInputProcessor
// (wheel zoom, drag pan, right-drag zoom, middle-click autoscale), as in the real control.
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot.Interactivity;
using ScottPlot.Interactivity.UserActions;
using SkiaSharp;
using MouseButton = System.Windows.Input.MouseButton;

namespace ScottPlot.WPF;

public class WpfPlot : FrameworkElement, IPlotControl
{
    private ImageSource? _image;

    public WpfPlot()
    {
        Plot = new Plot { PlotControl = this };
        Multiplot = new Multiplot(Plot);
        UserInputProcessor = new UserInputProcessor(this);
        Focusable = true;
        Loaded += (_, _) => { DisplayScale = DetectDisplayScale(); Refresh(); };
        SizeChanged += (_, _) => Refresh();
    }

    public Plot Plot { get; private set; }
    public IMultiplot Multiplot { get; set; }
    public UserInputProcessor UserInputProcessor { get; }
    public IPlotMenu? Menu { get; set; }
    public GRContext? GRContext => null;

    /// <summary>Device pixels per WPF unit: the Plot is drawn and measured in device pixels.</summary>
    public float DisplayScale { get; set; } = 1;

    public float DetectDisplayScale() => (float)VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>Draws the Plot again at the control's current size.</summary>
    public void Refresh()
    {
        int width = (int)(ActualWidth * DisplayScale), height = (int)(ActualHeight * DisplayScale);
        if (width < 1 || height < 1) return;
        Plot.ScaleFactor = DisplayScale;
        using var rendered = Multiplot.Render(width, height);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(rendered.GetImageBytes(ImageFormat.Png, 100));
        bitmap.EndInit();
        bitmap.Freeze();
        _image = bitmap;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var area = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(Brushes.Transparent, null, area); // the whole area receives the mouse
        if (_image != null) dc.DrawImage(_image, area);
    }

    public void Reset() => Reset(new Plot());

    public void Reset(Plot plot)
    {
        Plot = plot;
        Plot.PlotControl = this;
        Multiplot = new Multiplot(plot);
        Refresh();
    }

    public void ShowContextMenu(Pixel position) => Menu?.ShowContextMenu(position);

    public void SetCursor(ScottPlot.Cursor cursor) => Cursor = cursor switch
    {
        ScottPlot.Cursor.No => Cursors.No,
        ScottPlot.Cursor.Wait => Cursors.Wait,
        ScottPlot.Cursor.Hand => Cursors.Hand,
        ScottPlot.Cursor.Cross => Cursors.Cross,
        ScottPlot.Cursor.SizeAll => Cursors.SizeAll,
        ScottPlot.Cursor.SizeNorthSouth => Cursors.SizeNS,
        ScottPlot.Cursor.SizeWestEast => Cursors.SizeWE,
        _ => Cursors.Arrow,
    };

    private Pixel PixelOf(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        return new Pixel((float)(p.X * DisplayScale), (float)(p.Y * DisplayScale));
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        CaptureMouse();
        var px = PixelOf(e);
        IUserAction? action = e.ChangedButton switch
        {
            MouseButton.Left => new LeftMouseDown(px),
            MouseButton.Right => new RightMouseDown(px),
            MouseButton.Middle => new MiddleMouseDown(px),
            _ => null,
        };
        if (action != null) UserInputProcessor.Process(action);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        var px = PixelOf(e);
        IUserAction? action = e.ChangedButton switch
        {
            MouseButton.Left => new LeftMouseUp(px),
            MouseButton.Right => new RightMouseUp(px),
            MouseButton.Middle => new MiddleMouseUp(px),
            _ => null,
        };
        if (action != null) UserInputProcessor.Process(action);
        ReleaseMouseCapture();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        UserInputProcessor.Process(new MouseMove(PixelOf(e)));
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        var px = PixelOf(e);
        UserInputProcessor.Process(e.Delta > 0 ? new MouseWheelUp(px) : new MouseWheelDown(px));
    }
}
