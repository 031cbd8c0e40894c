// 替身：包源未提供 ScottPlot.WPF（及其依赖的 SkiaSharp.Views.WPF），
// 此控件仅代替其中 MainWindow 使用的 WpfPlot：通过 ScottPlot 核心包把 Plot 渲染为位图并显示，
// 左键拖动平移、滚轮缩放坐标轴。
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF
{
    /// <summary>
    /// 显示 ScottPlot 图表的 WPF 控件（ScottPlot.WPF 的替身）
    /// </summary>
    public class WpfPlot : FrameworkElement
    {
        /// <summary>
        /// 控件显示的图表
        /// </summary>
        public Plot Plot { get; } = new Plot();

        /// <summary>
        /// WPF 单位到渲染像素的比例；按控件自身尺寸渲染，故为 1
        /// </summary>
        public float DisplayScale { get; } = 1;

        /// <summary>
        /// 最近一次渲染得到的图像
        /// </summary>
        private BitmapImage? image;

        /// <summary>
        /// 左键拖动中上一次的鼠标位置；未拖动时为 null
        /// </summary>
        private Pixel? dragFrom;

        /// <summary>
        /// 按控件当前尺寸重新渲染图表并显示
        /// </summary>
        public void Refresh()
        {
            int width = (int)ActualWidth, height = (int)ActualHeight;
            if (width <= 0 || height <= 0)
                return;

            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(Plot.GetImageBytes(width, height, ImageFormat.Png));
            bitmap.EndInit();
            image = bitmap;
            InvalidateVisual();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            Refresh();
        }

        /// <summary>
        /// 鼠标位置转换为图表像素（DisplayScale 为 1）
        /// </summary>
        private Pixel ToPixel(MouseEventArgs e)
        {
            Point point = e.GetPosition(this);
            return new Pixel((float)point.X, (float)point.Y);
        }

        /// <summary>
        /// This stub handles only left-drag pan and wheel zoom; the ScottPlot.WPF control also has
        /// other mouse actions, such as right-drag zoom, which do nothing here.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            dragFrom = ToPixel(e);
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragFrom is not Pixel from || e.LeftButton != MouseButtonState.Pressed)
                return;

            Pixel now = ToPixel(e);
            Plot.Axes.Pan(from, now);
            dragFrom = now;
            Refresh();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            dragFrom = null;
            ReleaseMouseCapture();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // 向前滚（远离用户）放大，向后滚缩小
            double fraction = e.Delta > 0 ? 1.15 : 1 / 1.15;
            Plot.Axes.Zoom(ToPixel(e), fraction, fraction);
            Refresh();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // 透明底色铺满整个区域，使鼠标事件在任何位置都能命中控件
            Rect rect = new Rect(0, 0, ActualWidth, ActualHeight);
            drawingContext.DrawRectangle(Brushes.Transparent, null, rect);
            if (image is not null)
                drawingContext.DrawImage(image, rect);
        }
    }
}
