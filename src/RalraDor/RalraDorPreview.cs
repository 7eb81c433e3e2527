/*
 * Provides the designer's scrollable preview surface: a ScrollViewer whose content is a centered
 * white Grid exposed as Area, drawn over a tiled background image loaded from the assembly's
 * resources. Scroll bars appear only when Area outgrows the viewport.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalraDor
{
    public class RalraDorPreview : ScrollViewer
    {
        public Grid Area { get; set; }

        public RalraDorPreview()
        {
            // Area is centered with a 10-unit margin, so the tiled background shows around it as a
            // border.
            Area = new Grid()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10),
                Background = new SolidColorBrush(Colors.White)
            };
            Background = new ImageBrush()
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/DesignerBG.png", UriKind.Absolute)),
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 160, 144),
                ViewportUnits = BrushMappingMode.Absolute,
                ViewboxUnits = BrushMappingMode.Absolute,
                // The bitmap is viewed at its 'actual size'.
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            Content = Area;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

    }
}
