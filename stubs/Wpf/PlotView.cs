// Stand-in for OxyPlot.Wpf's PlotView (the OxyPlot.Wpf package is not served here): a WPF element
// that draws an OxyPlot.Core PlotModel through its own render context and hands mouse input to
// its Controller. Only what the program uses: Model, Controller, the "http://oxyplot.org/wpf"
// XAML namespace.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : FrameworkElement, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, ModelChanged));
        public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register(nameof(Controller), typeof(IPlotController), typeof(PlotView));

        private bool updateData = true;
        private IPlotController defaultController;
        private OxyRect? zoomRectangle;
        private TrackerHitResult tracker;

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public IPlotController Controller
        {
            get { return (IPlotController)GetValue(ControllerProperty); }
            set { SetValue(ControllerProperty, value); }
        }

        private static void ModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((IPlotModel)e.OldValue)?.AttachPlotView(null);
            ((IPlotModel)e.NewValue)?.AttachPlotView((PlotView)d);
            ((PlotView)d).InvalidatePlot(true);
        }

        public PlotModel ActualModel => Model;
        Model IView.ActualModel => Model;
        public IController ActualController => Controller ?? (defaultController ??= new PlotController());
        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        public void InvalidatePlot(bool updateData = true)
        {
            this.updateData |= updateData;
            Dispatcher.InvokeAsync(InvalidateVisual);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A transparent ground makes the whole area take mouse input.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            if (Model == null || ActualWidth <= 0 || ActualHeight <= 0) return;
            RenderContext rc = new RenderContext(dc);
            lock (Model.SyncRoot)
            {
                ((IPlotModel)Model).Update(updateData);
                updateData = false;
                ((IPlotModel)Model).Render(rc, ClientArea);
            }
            if (zoomRectangle.HasValue)
                rc.DrawRectangle(zoomRectangle.Value, OxyColor.FromAColor(40, OxyColors.Gray), OxyColors.Black, 1, EdgeRenderingMode.Automatic);
            if (tracker != null)
                rc.DrawText(tracker.Position, tracker.ToString(), OxyColors.Black, null, 12, 400, 0, OxyPlot.HorizontalAlignment.Left, OxyPlot.VerticalAlignment.Bottom, null);
        }

        public void SetCursorType(CursorType cursorType)
        {
            Cursor = cursorType == CursorType.Pan ? Cursors.Hand : cursorType == CursorType.ZoomRectangle ? Cursors.SizeNWSE
                : cursorType == CursorType.ZoomHorizontal ? Cursors.SizeWE : cursorType == CursorType.ZoomVertical ? Cursors.SizeNS : Cursors.Arrow;
        }

        public void ShowZoomRectangle(OxyRect rectangle) { zoomRectangle = rectangle; InvalidateVisual(); }
        public void HideZoomRectangle() { zoomRectangle = null; InvalidateVisual(); }
        public void ShowTracker(TrackerHitResult trackerHitResult) { tracker = trackerHitResult; InvalidateVisual(); }
        public void HideTracker() { tracker = null; InvalidateVisual(); }
        public void SetClipboardText(string text) { Clipboard.SetText(text); }

        private static OxyModifierKeys Keys()
        {
            OxyModifierKeys keys = OxyModifierKeys.None;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) keys |= OxyModifierKeys.Shift;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) keys |= OxyModifierKeys.Control;
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) keys |= OxyModifierKeys.Alt;
            return keys;
        }

        private ScreenPoint Position(MouseEventArgs e)
        {
            Point p = e.GetPosition(this);
            return new ScreenPoint(p.X, p.Y);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            CaptureMouse();
            e.Handled = ActualController.HandleMouseDown(this, new OxyMouseDownEventArgs
            {
                ChangedButton = (OxyMouseButton)((int)e.ChangedButton + 1), ClickCount = e.ClickCount, Position = Position(e), ModifierKeys = Keys()
            });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            e.Handled = ActualController.HandleMouseMove(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Keys() });
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            ReleaseMouseCapture();
            e.Handled = ActualController.HandleMouseUp(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Keys() });
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            e.Handled = ActualController.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = e.Delta, Position = Position(e), ModifierKeys = Keys() });
        }

        /// <summary>
        /// Draws OxyPlot's primitives on a WPF DrawingContext (ellipses and rectangles come as
        /// polygons from the base class).
        /// </summary>
        private class RenderContext : RenderContextBase
        {
            private readonly DrawingContext dc;
            private int clipCount;

            public RenderContext(DrawingContext dc) { this.dc = dc; }

            public override int ClipCount => clipCount;

            private static Brush ToBrush(OxyColor c) => c.IsVisible() ? new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B)) : null;

            private static Pen ToPen(OxyColor c, double thickness, double[] dashArray)
            {
                if (!c.IsVisible() || thickness <= 0) return null;
                Pen pen = new Pen(ToBrush(c), thickness);
                if (dashArray != null) pen.DashStyle = new DashStyle(dashArray.Select(d => d / thickness), 0);
                return pen;
            }

            private void Draw(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, double[] dashArray, bool closed)
            {
                if (points.Count < 2) return;
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    ctx.BeginFigure(new Point(points[0].X, points[0].Y), fill.IsVisible(), closed);
                    ctx.PolyLineTo(points.Skip(1).Select(p => new Point(p.X, p.Y)).ToList(), true, false);
                }
                dc.DrawGeometry(ToBrush(fill), ToPen(stroke, thickness, dashArray), geometry);
            }

            public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
            {
                Draw(points, OxyColors.Undefined, stroke, thickness, dashArray, false);
            }

            public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
            {
                Draw(points, fill, stroke, thickness, dashArray, true);
            }

            private static FormattedText Format(string text, string fontFamily, double fontSize, double fontWeight, Brush brush)
            {
                Typeface typeface = new Typeface(new FontFamily(fontFamily ?? "Segoe UI"), FontStyles.Normal,
                    FontWeight.FromOpenTypeWeight(fontWeight >= 1 && fontWeight <= 999 ? (int)fontWeight : 400), FontStretches.Normal);
                return new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize > 0 ? fontSize : 12, brush ?? Brushes.Black, 1.0);
            }

            public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotation,
                OxyPlot.HorizontalAlignment horizontalAlignment, OxyPlot.VerticalAlignment verticalAlignment, OxySize? maxSize)
            {
                FormattedText ft = Format(text, fontFamily, fontSize, fontWeight, ToBrush(fill));
                double dx = horizontalAlignment == OxyPlot.HorizontalAlignment.Center ? -ft.Width / 2 : horizontalAlignment == OxyPlot.HorizontalAlignment.Right ? -ft.Width : 0;
                double dy = verticalAlignment == OxyPlot.VerticalAlignment.Middle ? -ft.Height / 2 : verticalAlignment == OxyPlot.VerticalAlignment.Bottom ? -ft.Height : 0;
                dc.PushTransform(new TranslateTransform(p.X, p.Y));
                dc.PushTransform(new RotateTransform(rotation));
                dc.DrawText(ft, new Point(dx, dy));
                dc.Pop();
                dc.Pop();
            }

            public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
            {
                if (string.IsNullOrEmpty(text)) return OxySize.Empty;
                FormattedText ft = Format(text, fontFamily, fontSize, fontWeight, null);
                return new OxySize(ft.Width, ft.Height);
            }

            public override void PushClip(OxyRect clippingRectangle)
            {
                dc.PushClip(new RectangleGeometry(new Rect(clippingRectangle.Left, clippingRectangle.Top, clippingRectangle.Width, clippingRectangle.Height)));
                clipCount++;
            }

            public override void PopClip()
            {
                dc.Pop();
                clipCount--;
            }
        }
    }
}
