using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace QualaLio.UI
{
    /// <summary>
    /// Outlines one monitor with a red frame, to show which screen a share would take.
    /// </summary>
    public class WindowBorderHelper
    {
        private static readonly Lazy<WindowBorderHelper> instance = new Lazy<WindowBorderHelper>(() => new WindowBorderHelper());

        private Window Chrome;

        public static WindowBorderHelper Instance
        {
            get { return instance.Value; }
        }

        /// <summary>
        /// Replaces any frame already shown.
        /// </summary>
        public void ShowDesktopChrome(System.Windows.Forms.Screen screen)
        {
            DisposeChrome();
            System.Drawing.Rectangle bounds = screen.Bounds;
            Chrome = new Window()
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                IsHitTestVisible = false,
                Content = new Border() { BorderBrush = Brushes.Red, BorderThickness = new Thickness(6) }
            };
            // The screen's bounds are device pixels; the window is placed in device-independent
            // units, so they are converted by the display's scale.
            new WindowInteropHelper(Chrome).EnsureHandle();
            Matrix fromDevice = PresentationSource.FromVisual(Chrome).CompositionTarget.TransformFromDevice;
            Point topLeft = fromDevice.Transform(new Point(bounds.Left, bounds.Top));
            Point bottomRight = fromDevice.Transform(new Point(bounds.Right, bounds.Bottom));
            Chrome.Left = topLeft.X;
            Chrome.Top = topLeft.Y;
            Chrome.Width = bottomRight.X - topLeft.X;
            Chrome.Height = bottomRight.Y - topLeft.Y;
            Chrome.Show();
        }

        public void DisposeChrome()
        {
            if (Chrome != null)
            {
                Chrome.Close();
                Chrome = null;
            }
        }
    }
}
