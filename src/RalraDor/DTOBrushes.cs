/*
 * Builds WPF brushes from a numeric type code (0 solid, 1 linear gradient, 2 radial gradient, 3
 * image) and turns them into XML, JSON or C# source text and back again. Built and loaded brushes
 * are wrapped in DTOBrush together with the image file name they came from, so the saved form
 * keeps that name rather than a resolved path. Image names are turned into absolute URIs through
 * the optional ImageFileLocate hook whenever an image brush is built or loaded. SelectColor,
 * SelectBrush and EditBrush show modal windows styled with DialogsBG and return null when the user
 * cancels. EditBrush also leaves the dialog's assembly path in the shared static
 * EditBrushImagePathInAssembly for the caller to read afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using System.Net;

namespace RalraDor
{
    /// <summary>
    /// Tools for Color and Brushes
    /// </summary>
    public static class DTOBrushes
    {
        /// <summary>
        /// Optional hook that maps a stored image name to the string used as an absolute URI.
        /// GetBrush, FromXElement and FromJSON call it for string image sources. When it is null
        /// the name is used unchanged, so it must already be an absolute URI or the Uri constructor
        /// throws UriFormatException.
        /// </summary>
        public static System.Func<string, string> ImageFileLocate = null;
        /// <summary>
        /// Pixel threshold for the low-resolution warning in GetBrush. It applies to width and
        /// height separately: a 1920 x 800 picture triggers the warning because 800 is below 1000.
        /// </summary>
        public static double MinPictureSize = 1000;
        public static bool IsDevelopment = false;
        /// <summary>
        /// Clear this instance.
        /// </summary>
        public static void Clear()
        {
        }
        /// <summary>
        /// Fills a gradient brush with stops spaced evenly from 0 to 1, taking colors from clr in
        /// turn and starting over when it runs out. A stops value of zero or less adds nothing, and
        /// clr must hold at least one color when stops is positive.
        /// </summary>
        private static void _makebrush(GradientBrush brush, Color[] clr, int stops)
        {
            // c is the index into clr. It wraps to 0 after the last color, so fewer colors than
            // stops repeat in a cycle.
            int c = 0;
            for (int i = 0; i < stops; i++)
            {
                GradientStop gs = new GradientStop();
                gs.Color = clr[c];
                c++;
                if (c >= clr.Length) c = 0;
                // The i == 0 test keeps a single stop from dividing by stops - 1 = 0. Example with
                // stops = 4 and two colors A, B: A at 0, B at 1/3, A at 2/3, B at 1.
                gs.Offset = i == 0 ? 0 : (double)i / (stops - 1);
                brush.GradientStops.Add(gs);
            }
        }
        /// <summary>
        /// get brush as ver 1.00
        /// </summary>
        /// <param name="type">brush type 0,1,2,3</param>
        /// <param name="clr">array of colors</param>
        /// <param name="stops">numbers of colors</param>
        /// <param name="sp">start/focal point</param>
        /// <returns></returns>
        public static DTOBrush GetBrush(int type, Color[] clr, int stops, Point sp)
        {
            // Version 1.00 form. It passes no image, stretch code 0, align code 0 and opacity 1,
            // which only matter for type 3.
            return GetBrush(type, clr, stops, sp, null, 0, 0, 1);
        }
        /// <summary>
        /// Same as the full overload with Set false, so no low-resolution warning is shown.
        /// </summary>
        public static DTOBrush GetBrush(int type, Color[] clr, int stops, Point sp, object ImageFile, int Stretch, int Align, double Opc)
        {
            return GetBrush(type, clr, stops, sp, ImageFile, Stretch, Align, Opc, false);
        }
        /// <summary>
        /// Chooses the brush kind from type. 1 is linear, 2 radial, 3 image, and any other value
        /// gives a solid brush from clr[0]. Set true turns on the MinPictureSize warning for string
        /// image sources.
        /// </summary>
        public static DTOBrush GetBrush(int type, Color[] clr, int stops, Point sp, object ImageFile, int Stretch, int Align, double Opc, bool Set)
        {
            switch (type)
            {
                case 1:
                    {
                        // The end point mirrors sp through the centre of the unit square. For sp
                        // (0.2, 0) the gradient runs to (0.8, 1).
                        LinearGradientBrush brush = new LinearGradientBrush
                        {
                            StartPoint = sp,
                            EndPoint = new Point(1 - sp.X, 1 - sp.Y)
                        };
                        _makebrush(brush, clr, stops);
                        return new DTOBrush(brush, null, "");
                    }
                case 2:
                    {
                        RadialGradientBrush brush = new RadialGradientBrush();
                        _makebrush(brush, clr, stops);
                        // For a radial brush, sp becomes the centre, and the gradient origin and
                        // radii keep their WPF defaults.
                        brush.Center = sp;
                        return new DTOBrush(brush, null, "");
                    }
                case 3:
                    {
                        ImageBrush brush = new ImageBrush();
                        // A Uri is loaded as given and skips both ImageFileLocate and the
                        // resolution check. Any other ImageFile must be a string, or the cast
                        // below throws.
                        if (ImageFile is Uri)
                        {
                            brush.ImageSource = new BitmapImage((Uri)ImageFile);
                        }
                        else
                        {
                            string fn = (string)ImageFile;
                            if (ImageFileLocate != null)
                            {
                                // Only the resolved path is used for loading. The original name is
                                // kept for the returned DTOBrush.
                                fn = ImageFileLocate((string)ImageFile);
                            }
                            // The path must be absolute, and relative text throws
                            // UriFormatException.
                            BitmapImage bim = new BitmapImage(new Uri(fn, UriKind.Absolute));
                            brush.ImageSource = bim;
                            if (Set)
                            {
                                // The warning fires when either dimension is under MinPictureSize.
                                // It is only a message box, and the brush is still returned.
                                if (bim.PixelWidth < MinPictureSize || bim.PixelHeight < MinPictureSize)
                                {
                                    MessageBox.Show("Picture resolution too small to get good quality!");
                                }
                            }
                        }
                        // Stretch codes are 1 Uniform, 2 UniformToFill and 3 Fill, with None for 0
                        // or any other value. The serializers write these same numbers.
                        switch (Stretch)
                        {
                            case 1: brush.Stretch = System.Windows.Media.Stretch.Uniform; break;
                            case 2: brush.Stretch = System.Windows.Media.Stretch.UniformToFill; break;
                            case 3: brush.Stretch = System.Windows.Media.Stretch.Fill; break;
                            default: brush.Stretch = System.Windows.Media.Stretch.None; break;
                        }
                        // Codes 1 to 8 walk clockwise around the edge starting at top-left: 1
                        // top-left, 2 top-centre, 3 top-right, 4 right-centre, 5 bottom-right, 6
                        // bottom-centre, 7 bottom-left, 8 left-centre. Any other value centres the
                        // image.
                        switch (Align)
                        {
                            case 1: brush.AlignmentX = AlignmentX.Left; brush.AlignmentY = AlignmentY.Top; break;
                            case 2: brush.AlignmentX = AlignmentX.Center; brush.AlignmentY = AlignmentY.Top; break;
                            case 3: brush.AlignmentX = AlignmentX.Right; brush.AlignmentY = AlignmentY.Top; break;
                            case 4: brush.AlignmentX = AlignmentX.Right; brush.AlignmentY = AlignmentY.Center; break;
                            case 5: brush.AlignmentX = AlignmentX.Right; brush.AlignmentY = AlignmentY.Bottom; break;
                            case 6: brush.AlignmentX = AlignmentX.Center; brush.AlignmentY = AlignmentY.Bottom; break;
                            case 7: brush.AlignmentX = AlignmentX.Left; brush.AlignmentY = AlignmentY.Bottom; break;
                            case 8: brush.AlignmentX = AlignmentX.Left; brush.AlignmentY = AlignmentY.Center; break;
                            default: brush.AlignmentX = AlignmentX.Center; brush.AlignmentY = AlignmentY.Center; break;
                        }
                        brush.Opacity = Opc;
                        // Only a string source is recorded, and it is the unresolved name, so a
                        // saved brush goes back through ImageFileLocate when loaded. Uri sources
                        // record null here and are later saved through their UriSource.
                        return new DTOBrush(brush, ImageFile is String ? (string)ImageFile : null, "");
                    }
                default:
                    {
                        // Solid and unknown type codes end up here. Only clr[0] is used, and stops
                        // and sp are ignored.
                        SolidColorBrush brush = new SolidColorBrush(clr[0]);
                        return new DTOBrush(brush, null, "");
                    }
            }
        }
        /// <summary>
        /// Show dialog to select color
        /// </summary>
        /// <param name="setcl">Used as first/initial color</param>
        /// <returns></returns>
        public static Brush SelectColor(Color setcl)
        {
            // Builds a modal color dialog around a DTOColorPicker and returns its chosen fill. It
            // returns null on Cancel, Escape or closing the window, because Ok is only set in the
            // Select handler.
            DTOColorPicker ColorPicker = new DTOColorPicker
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            Button btOk = new Button()
            {
                Height = 22,
                Width = 70,
                Margin = new Thickness(0, 0, 5, 5),
                Content = "Select",
                IsDefault = true,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };

            Button btCancel = new Button()
            {
                Height = 22,
                Width = 70,
                Margin = new Thickness(0, 0, 5, 5),
                Content = "Cancel",
                IsCancel = true,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            // The buttons become children of the picker itself and are placed in row 5, columns 0
            // and 1 of its grid.
            ColorPicker.Children.Add(btOk);
            ColorPicker.Children.Add(btCancel);
            Grid.SetColumn(btCancel, 1);
            Grid.SetRow(btOk, 5);
            Grid.SetRow(btCancel, 5);

            // The window is fixed-size and opens centred on the screen.
            Window SelectColorWindow = new Window
            {
                Height = 500,
                Width = 520,
                Content = ColorPicker,
                Title = $"Select color",
                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            };
            // Setting DialogsBG to null keeps the default window background.
            if (DialogsBG != null) SelectColorWindow.Background = DialogsBG;
            Brush Ok = null;
            btOk.Click += (s, a) =>
            {
                // Returns the picker's Fill brush object as it is at the moment Select is clicked.
                Ok = ColorPicker.SelectedColor.Fill;
                SelectColorWindow.Close();
            };
            btCancel.Click += (s, a) =>
            {
                SelectColorWindow.Close();
            };

            // The fill is set first because the slider and text box values below are read back
            // from it, so all controls start at setcl.
            ColorPicker.SelectedColor.Fill = new SolidColorBrush(setcl);
            ColorPicker.Red.Value = ((SolidColorBrush)ColorPicker.SelectedColor.Fill).Color.R;
            ColorPicker.Green.Value = ((SolidColorBrush)ColorPicker.SelectedColor.Fill).Color.G;
            ColorPicker.Blue.Value = ((SolidColorBrush)ColorPicker.SelectedColor.Fill).Color.B;
            ColorPicker.Transp.Value = ((SolidColorBrush)ColorPicker.SelectedColor.Fill).Color.A;
            ColorPicker.txRed.Text = ((SolidColorBrush)ColorPicker.SelectedColor.Fill).Color.R.ToString();
            ColorPicker.txGreen.Text = ((SolidColorBrush)ColorPicker.SelectedColor.Fill).Color.G.ToString();
            ColorPicker.txBlue.Text = ((SolidColorBrush)ColorPicker.SelectedColor.Fill).Color.B.ToString();
            ColorPicker.txTransp.Text = ((SolidColorBrush)ColorPicker.SelectedColor.Fill).Color.A.ToString();
            // ShowDialog blocks until one of the handlers closes the window, so Ok already holds
            // its final value when it is returned.
            SelectColorWindow.ShowDialog();
            return Ok;
        }

        /// <summary>
        /// Edit brush as DTOBrush
        /// </summary>
        /// <param name="brush"></param>
        /// <param name="src">Reference FrameworkElement - used to fit selection Brush icon</param>
        /// <returns></returns>
        public static DTOBrush EditBrush(DTOBrush brush, FrameworkElement src, string ImagePathInAssembly = "")
        {
            // Opens SelectBrush on a BrushDesigner prepared with brush. The preview is sized to
            // src's aspect ratio, and the result is null when the dialog is cancelled.
            BrushDesigner BrushDesigner = new BrushDesigner();
            if (src != null)
            {
                double w = src.ActualWidth;
                double h = src.ActualHeight;

                // normalize src size
                if (w > 0 && h > 0)
                {

                    // The longer side becomes 200. A 400 x 100 source gives a 200 x 50 preview,
                    // and 100 x 400 gives 50 x 200.
                    if (w > h)
                    {
                        BrushDesigner.Preview.Width = 200;
                        BrushDesigner.Preview.Height = 200 * h / w;
                    }
                    else
                    {
                        BrushDesigner.Preview.Height = 200;
                        BrushDesigner.Preview.Width = 200 * w / h;
                    }
                }
                else
                {
                    // An element that has not been laid out yet reports zero size, so it gets a
                    // square 200 x 200 preview, as when src is null.
                    BrushDesigner.Preview.Width = 200;
                    BrushDesigner.Preview.Height = 200;
                }
            }
            else
            {
                BrushDesigner.Preview.Width = 200;
                BrushDesigner.Preview.Height = 200;
            }

            BrushDesigner.SetBrush(brush);
            // A non-blank argument replaces the assembly path that SetBrush loaded into the
            // designer.
            if (!string.IsNullOrWhiteSpace(ImagePathInAssembly)) BrushDesigner.AssemblyPath.Text = ImagePathInAssembly;
            // The shared field is cleared before the dialog and filled from the designer's text
            // afterwards. This happens even on cancel, so callers read it right after EditBrush
            // returns.
            EditBrushImagePathInAssembly = "";
            DTOBrush rdr = SelectBrush(BrushDesigner);
            EditBrushImagePathInAssembly = BrushDesigner.AssemblyPath.Text;
            return rdr;
        }

        /// <summary>
        /// Written only by EditBrush, as described there. The value persists across calls until the
        /// next EditBrush.
        /// </summary>
        public static string EditBrushImagePathInAssembly = "";

        /// <summary>
        /// Select Brush
        /// </summary>
        /// <param name="BrushDesigner">NUL value causes use new Instance of the 'RalraDor.BrushDesigner'</param>
        /// <returns>DTOBrush, can be cancelled with button</returns>

        public static DTOBrush SelectBrush(BrushDesigner BrushDesigner = null)
        {
            // Hosts the designer in a two-row grid, with the designer above and the Select and
            // Cancel buttons below. It returns a new DTOBrush only when Select is clicked.
            if (BrushDesigner == null) BrushDesigner = new BrushDesigner();
            Grid gr = new Grid();
            gr.RowDefinitions.Add(new RowDefinition());
            gr.RowDefinitions.Add(new RowDefinition());
            // The second row is fixed at 40 units for the buttons, and the first row takes the
            // rest of the window.
            gr.RowDefinitions[1].Height = new GridLength(40);
            gr.Children.Add(BrushDesigner);
            Button btOk = new Button()
            {
                Background = new SolidColorBrush(Color.FromArgb(177, 244, 255, 244)),
                IsDefault = true,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Height = 22,
                Width = 70,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            Button btCancel = new Button()
            {
                Background = new SolidColorBrush(Color.FromArgb(177, 244, 255, 244)),
                IsCancel = true,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            btCancel.Height = 22;
            btCancel.Width = 70;
            btCancel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            btCancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            btOk.Content = "Select";
            btCancel.Content = "Cancel";
            // Two equal columns centre the Select and Cancel buttons side by side.
            Grid ctrl = new Grid();
            ctrl.ColumnDefinitions.Add(new ColumnDefinition());
            ctrl.ColumnDefinitions.Add(new ColumnDefinition());

            ctrl.Children.Add(btOk);
            ctrl.Children.Add(btCancel);
            Grid.SetColumn(btCancel, 1);
            gr.Children.Add(ctrl);
            Grid.SetRow(ctrl, 1);

            Window SelectBrushWindow = new Window
            {
                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
            };
            // Setting DialogsBG to null keeps the default window background.
            if (DialogsBG != null) SelectBrushWindow.Background = DialogsBG;
            SelectBrushWindow.Title = "Fill";
            DTOBrush Ok = null;
            btOk.Click += (s, a) =>
            {
                // Takes the preview's current fill, the image file text and the assembly path text
                // at the moment of the click.
                Ok = new DTOBrush(BrushDesigner.Preview.Fill, BrushDesigner.ImageFile.Text, BrushDesigner.AssemblyPath.Text);
                SelectBrushWindow.Close();
            };
            btCancel.Click += (s, a) =>
            {
                SelectBrushWindow.Close();
            };
            SelectBrushWindow.Width = 550;
            SelectBrushWindow.Height = 600;
            gr.Margin = new Thickness(3);
            SelectBrushWindow.Content = gr;
            // Blocks until a button or the window's close box ends the dialog. Ok stays null
            // unless Select was clicked.
            SelectBrushWindow.ShowDialog();
            return Ok;
        }
        /// <summary>
        /// Convert brush to XElement
        /// </summary>
        /// <param name="brush">Brush to be transferred to XElement</param>
        /// <param name="name">The name of brush parameter - node of an xml element, otherwise will be 'brush'</param>
        /// <param name="ID">ID attribute</param>
        /// <returns></returns>

        public static XElement ToXElement(DTOBrush brush, string name, string ID)
        {
            // A blank or null name gives the element name "brush", and the id attribute is only
            // written when ID is non-blank. Brush kinds other than the four handled here return
            // null.
            if (name == null || name.Trim() == "") name = "brush";
            XElement el = new XElement(name);
            if (ID != null && ID.Trim() != "") el.SetAttributeValue("id", ID);
            // Type attribute values match GetBrush and GetBrushType: "0" solid, "1" linear, "2"
            // radial, "3" image.
            if (brush.brush is SolidColorBrush)
            {
                el.SetAttributeValue("type", "0");
                el.SetAttributeValue("a", ((SolidColorBrush)brush.brush).Color.A);
                el.SetAttributeValue("r", ((SolidColorBrush)brush.brush).Color.R);
                el.SetAttributeValue("g", ((SolidColorBrush)brush.brush).Color.G);
                el.SetAttributeValue("b", ((SolidColorBrush)brush.brush).Color.B);
            }
            else if (brush.brush is System.Windows.Media.LinearGradientBrush || brush.brush is System.Windows.Media.RadialGradientBrush)
            {
                if (brush.brush is System.Windows.Media.LinearGradientBrush)
                {
                    el.SetAttributeValue("type", "1");
                    el.SetAttributeValue("x1", ((System.Windows.Media.LinearGradientBrush)brush.brush).StartPoint.X);
                    el.SetAttributeValue("y1", ((System.Windows.Media.LinearGradientBrush)brush.brush).StartPoint.Y);
                    el.SetAttributeValue("x2", ((System.Windows.Media.LinearGradientBrush)brush.brush).EndPoint.X);
                    el.SetAttributeValue("y2", ((System.Windows.Media.LinearGradientBrush)brush.brush).EndPoint.Y);
                }
                else
                {
                    el.SetAttributeValue("type", "2");
                    el.SetAttributeValue("x", ((System.Windows.Media.RadialGradientBrush)brush.brush).Center.X);
                    el.SetAttributeValue("y", ((System.Windows.Media.RadialGradientBrush)brush.brush).Center.Y);
                }
                // The stop count goes in an attribute, and each stop is also written as a
                // gradientstop child in collection order.
                el.SetAttributeValue("gradients", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops.Count);
                for (int i = 0; i < ((System.Windows.Media.GradientBrush)brush.brush).GradientStops.Count; i++)
                {
                    XElement el1 = new XElement("gradientstop");
                    el1.SetAttributeValue("offset", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Offset);
                    el1.SetAttributeValue("a", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.A);
                    el1.SetAttributeValue("r", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.R);
                    el1.SetAttributeValue("g", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.G);
                    el1.SetAttributeValue("b", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.B);
                    el.Add(el1);
                }
            }
            else if (brush.brush is System.Windows.Media.ImageBrush)
            {
                el.SetAttributeValue("type", "3");
                // Both serializers write this attribute with the literal value "source".
                el.SetAttributeValue("IMGSRC", "source");
                // A non-blank recorded file name is written as a "string" source. Otherwise a
                // BitmapImage with a UriSource is written as a "uri" source. If neither applies,
                // no source attributes are written, and FromXElement then leaves ImageSource
                // empty.
                if (brush.ifile != null && brush.ifile.Trim() != "")
                {
                    el.SetAttributeValue("sourcetype", "string");
                    el.SetAttributeValue("source", brush.ifile);
                }
                else
                {
                    if (((System.Windows.Media.ImageBrush)brush.brush).ImageSource is BitmapImage &&
                      ((BitmapImage)((System.Windows.Media.ImageBrush)brush.brush).ImageSource).UriSource != null)
                    {
                        el.SetAttributeValue("sourcetype", "uri");
                        el.SetAttributeValue("source", ((BitmapImage)((System.Windows.Media.ImageBrush)brush.brush).ImageSource).UriSource.AbsoluteUri);
                    }
                }
                // Writes the same stretch codes that GetBrush accepts, with anything other than
                // Uniform, UniformToFill or Fill stored as "0".
                if (((System.Windows.Media.ImageBrush)brush.brush).Stretch == Stretch.Uniform)
                {
                    el.SetAttributeValue("stretch", "1");
                }
                else if (((System.Windows.Media.ImageBrush)brush.brush).Stretch == Stretch.UniformToFill)
                {
                    el.SetAttributeValue("stretch", "2");
                }
                else if (((System.Windows.Media.ImageBrush)brush.brush).Stretch == Stretch.Fill)
                {
                    el.SetAttributeValue("stretch", "3");
                }
                else
                {
                    el.SetAttributeValue("stretch", "0");
                }
                // The enum values become their names, such as "Left" or "Bottom", which is the
                // text FromXElement compares against.
                el.SetAttributeValue("alignmentx", ((System.Windows.Media.ImageBrush)brush.brush).AlignmentX);
                el.SetAttributeValue("alignmenty", ((System.Windows.Media.ImageBrush)brush.brush).AlignmentY);
                el.SetAttributeValue("opacity", ((System.Windows.Media.ImageBrush)brush.brush).Opacity);
            }
            else
                el = null;
            // The result is null when brush.brush is none of the four kinds.
            return el;
        }
        /// <summary>
        /// Convert brush to JSON object
        /// </summary>
        /// <param name="brush"></param>
        /// <param name="name">The name of brush parameter, otherwise will be 'brush'</param>
        /// <param name="ID">ID attribute</param>
        /// <returns></returns>
        public static JObject ToJSON(DTOBrush brush, string name, string ID = null)
        {
            // Mirrors ToXElement, but the name goes into a "name" property instead of the element
            // name. The "id" property is always present and holds JSON null when ID is null.
            if (name == null || name.Trim() == "") name = "brush";
            JObject el = new JObject();
            el.Add("name", new JValue(name));
            el.Add("id", new JValue(ID));
            if (brush.brush is SolidColorBrush)
            {
                el.Add("type", 0);
                el.Add("a", ((SolidColorBrush)brush.brush).Color.A);
                el.Add("r", ((SolidColorBrush)brush.brush).Color.R);
                el.Add("g", ((SolidColorBrush)brush.brush).Color.G);
                el.Add("b", ((SolidColorBrush)brush.brush).Color.B);
            }
            else if (brush.brush is System.Windows.Media.LinearGradientBrush || brush.brush is System.Windows.Media.RadialGradientBrush)
            {
                if (brush.brush is System.Windows.Media.LinearGradientBrush)
                {
                    el.Add("type", 1);
                    el.Add("x1", ((System.Windows.Media.LinearGradientBrush)brush.brush).StartPoint.X);
                    el.Add("y1", ((System.Windows.Media.LinearGradientBrush)brush.brush).StartPoint.Y);
                    el.Add("x2", ((System.Windows.Media.LinearGradientBrush)brush.brush).EndPoint.X);
                    el.Add("y2", ((System.Windows.Media.LinearGradientBrush)brush.brush).EndPoint.Y);
                }
                else
                {
                    el.Add("type", 2);
                    el.Add("x", ((System.Windows.Media.RadialGradientBrush)brush.brush).Center.X);
                    el.Add("y", ((System.Windows.Media.RadialGradientBrush)brush.brush).Center.Y);
                }
                // The stop count is written as "gradients", and the stops themselves go into the
                // "grads" array that FromJSON reads.
                el.Add("gradients", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops.Count);
                JArray ja = new JArray();
                for (int i = 0; i < ((System.Windows.Media.GradientBrush)brush.brush).GradientStops.Count; i++)
                {
                    JObject el1 = new JObject();
                    el1.Add("offset", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Offset);
                    el1.Add("a", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.A);
                    el1.Add("r", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.R);
                    el1.Add("g", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.G);
                    el1.Add("b", ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.B);
                    ja.Add(el1);
                }
                el.Add("grads", ja);
            }
            else if (brush.brush is System.Windows.Media.ImageBrush)
            {
                el.Add("type", 3);
                el.Add("IMGSRC", "source");
                if (brush.ifile != null && brush.ifile.Trim() != "")
                {
                    el.Add("sourcetype", "string");
                    el.Add("source", brush.ifile);
                }
                else
                {
                    if (((System.Windows.Media.ImageBrush)brush.brush).ImageSource is BitmapImage &&
                      ((BitmapImage)((System.Windows.Media.ImageBrush)brush.brush).ImageSource).UriSource != null)
                    {
                        el.Add("sourcetype", "uri");
                        el.Add("source", ((BitmapImage)((System.Windows.Media.ImageBrush)brush.brush).ImageSource).UriSource.AbsoluteUri);
                    }
                }
                // The assembly path is only written when a file name is recorded.
                if (!string.IsNullOrWhiteSpace(brush.ifile)) el.Add("assemblypath", brush.iasmpath);
                if (((System.Windows.Media.ImageBrush)brush.brush).Stretch == Stretch.Uniform)
                {
                    el.Add("stretch", 1);
                }
                else if (((System.Windows.Media.ImageBrush)brush.brush).Stretch == Stretch.UniformToFill)
                {
                    el.Add("stretch", 2);
                }
                else if (((System.Windows.Media.ImageBrush)brush.brush).Stretch == Stretch.Fill)
                {
                    el.Add("stretch", 3);
                }
                else
                {
                    el.Add("stretch", 0);
                }
                // Alignments are written as their enum names, and FromJSON matches on these names.
                el.Add("alignmentx", new JValue(((System.Windows.Media.ImageBrush)brush.brush).AlignmentX.ToString()));
                el.Add("alignmenty", new JValue(((System.Windows.Media.ImageBrush)brush.brush).AlignmentY.ToString()));
                el.Add("opacity", ((System.Windows.Media.ImageBrush)brush.brush).Opacity);
            }
            else
                el = null;
            return el;
        }

        /// <summary>
        /// New version
        /// </summary>
        /// <param name="brush">The DTO Brush</param>
        /// <param name="prop">The property of brush</param>
        /// <param name="ImagePathInAssembly">Image path in assembly, if not empty used instead one defnied in brush</param>
        /// <returns></returns>

        public static string ToString(DTOBrush brush, string prop, string ImagePathInAssembly)
        {
            // Generates C# statements that rebuild the brush and assign it to prop. For example, a
            // solid opaque red gives "prop = new SolidColorBrush(Color.FromArgb(255,255,0,0));".
            // Unknown brush kinds give an empty string.
            if (brush.brush is SolidColorBrush)
            {
                return prop + " = new SolidColorBrush(Color.FromArgb(" + ((SolidColorBrush)brush.brush).Color.A.ToString() + "," + ((System.Windows.Media.SolidColorBrush)brush.brush).Color.R.ToString()
                        + "," + ((System.Windows.Media.SolidColorBrush)brush.brush).Color.G.ToString()
                        + "," + ((System.Windows.Media.SolidColorBrush)brush.brush).Color.B.ToString()
                    + "));";

            }
            else if (brush.brush is System.Windows.Media.LinearGradientBrush || brush.brush is System.Windows.Media.RadialGradientBrush)
            {
                string ret = prop + "= new ";
                if (brush.brush is System.Windows.Media.LinearGradientBrush)
                {
                    // Doubles are formatted with the current culture, so a decimal comma is
                    // swapped for a period to keep the emitted literal valid C#. For example "0,5"
                    // becomes "0.5".
                    ret = ret + "LinearGradientBrush() { StartPoint = new Point(" + ((System.Windows.Media.LinearGradientBrush)brush.brush).StartPoint.X.ToString().Replace(',', '.')
                        + ", " + ((System.Windows.Media.LinearGradientBrush)brush.brush).StartPoint.Y.ToString().Replace(',', '.') + "),"
                      + "EndPoint = new Point(" + ((System.Windows.Media.LinearGradientBrush)brush.brush).EndPoint.X.ToString().Replace(',', '.')
                        + ", " + ((System.Windows.Media.LinearGradientBrush)brush.brush).EndPoint.Y.ToString().Replace(',', '.') + ") };";
                    // The assignment above uses the plain name, and only the GradientStops lines
                    // use the cast. The trimmed name is wrapped in place, so "  fill" becomes "
                    // ((LinearGradientBrush)fill)". This lets GradientStops be reached when the
                    // target is typed as a plain Brush.
                    prop = prop.Replace(prop.Trim(), "((LinearGradientBrush)" + prop.Trim() + ")");
                }
                else
                {
                    ret = ret + "RadialGradientBrush() { Center = new Point(" + ((System.Windows.Media.RadialGradientBrush)brush.brush).Center.X.ToString().Replace(',', '.')
                        + ", " + ((System.Windows.Media.RadialGradientBrush)brush.brush).Center.Y.ToString().Replace(',', '.') + ") };";
                    prop = prop.Replace(prop.Trim(), "((RadialGradientBrush)" + prop.Trim() + ")");
                }

                // Adds one GradientStops.Add statement per stop, in order, with its ARGB color and
                // offset.
                for (int i = 0; i < ((System.Windows.Media.GradientBrush)brush.brush).GradientStops.Count; i++)
                {
                    ret = ret + prop + ".GradientStops.Add(new GradientStop(Color.FromArgb(" + ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.A.ToString()
                        + ", " + ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.R.ToString()
                        + ", " + ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.G.ToString()
                        + ", " + ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Color.B.ToString()
                        + "), " + ((System.Windows.Media.GradientBrush)brush.brush).GradientStops[i].Offset.ToString().Replace(',', '.') + "));";
                }
                return ret;
            }
            else if (brush.brush is System.Windows.Media.ImageBrush)
            {
                string ret = prop + "= new ImageBrush() {";
                if (((System.Windows.Media.ImageBrush)brush.brush).ImageSource is BitmapImage &&
                    ((BitmapImage)((System.Windows.Media.ImageBrush)brush.brush).ImageSource).UriSource != null)
                {
                    // A non-blank ImagePathInAssembly replaces the brush's own absolute URI in the
                    // generated code. The replacement is only used when the brush has a
                    // BitmapImage with a UriSource.
                    ret = ret + "ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(\"" + (string.IsNullOrWhiteSpace(ImagePathInAssembly) ?
                       ((BitmapImage)((System.Windows.Media.ImageBrush)brush.brush).ImageSource).UriSource.AbsoluteUri : ImagePathInAssembly) + "\",UriKind.Absolute))";
                }
                else
                {
                    // With no URI to reproduce, the generated code creates an empty BitmapImage.
                    ret += "ImageSource = new System.Windows.Media.Imaging.BitmapImage()";
                }
                ret = ret + ", Stretch = Stretch." + ((System.Windows.Media.ImageBrush)brush.brush).Stretch.ToString();
                ret = ret + ", AlignmentX = AlignmentX." + ((System.Windows.Media.ImageBrush)brush.brush).AlignmentX.ToString();
                ret = ret + ", AlignmentY = AlignmentY." + ((System.Windows.Media.ImageBrush)brush.brush).AlignmentY.ToString();
                ret = ret + ", Opacity = " + ((System.Windows.Media.ImageBrush)brush.brush).Opacity.ToString().Replace(',', '.');
                ret += "};";
                return ret;
            }
            // Reached for any brush that is not solid, gradient or image.
            return "";
        }

        /// <summary>
        /// To handle Xml read from elements with attributes like:
        /// &lt;brush type="1" x1="0" y1="0.5" x2="2" y2="0.5" gradients="2">
        ///    &lt;gradientstop  offset="0" r="11" g="72" b="107" selected="True" a="255" />
        ///    &lt;gradientstop offset="1" r="255" g="255" b="255" a="255" />
        /// &lt;/brush>
        /// </summary>
        /// <param name="XBrush"></param>
        /// <returns></returns>

        public static DTOBrush FromXElement(XElement XBrush)
        {
            // The element must have a type attribute. Type "1" also needs x1, y1, x2 and y2, and
            // type "3" needs stretch and opacity. Each gradientstop needs offset, a, r, g and b,
            // because .Value is read without a null check.
            XAttribute attr = XBrush.Attribute("type");
            if (attr.Value == "0")
            {
                byte a = 255;
                byte r = 255;
                byte g = 255;
                byte b = 255;
                byte.TryParse(XBrush.Attribute("a").Value, out a);
                byte.TryParse(XBrush.Attribute("r").Value, out r);
                byte.TryParse(XBrush.Attribute("g").Value, out g);
                byte.TryParse(XBrush.Attribute("b").Value, out b);
                return new DTOBrush(new SolidColorBrush(Color.FromArgb(a, r, g, b)), null, "");
            }
            // Stops are added in document order with their stored offsets, so they are not
            // re-spaced as GetBrush would space them.
            if (attr.Value == "1" || attr.Value == "2")
            {
                GradientBrush Br;
                if (attr.Value == "1")
                {
                    Br = new LinearGradientBrush();
                    double x1 = 0;
                    double y1 = 0;
                    double x2 = 1;
                    double y2 = 1;
                    RalraDor.dTP(XBrush.Attribute("x1").Value, out x1);
                    RalraDor.dTP(XBrush.Attribute("y1").Value, out y1);
                    RalraDor.dTP(XBrush.Attribute("x2").Value, out x2);
                    RalraDor.dTP(XBrush.Attribute("y2").Value, out y2);
                    ((LinearGradientBrush)Br).StartPoint = new System.Windows.Point(x1, y1);
                    ((LinearGradientBrush)Br).EndPoint = new System.Windows.Point(x2, y2);
                }
                else
                {
                    Br = new RadialGradientBrush();
                    // The centre is read only when both x and y exist. Otherwise the brush keeps
                    // the WPF default centre.
                    if (XBrush.Attribute("x") != null && XBrush.Attribute("y") != null)
                    {
                        double x = 0.5;
                        double y = 0.5;
                        RalraDor.dTP(XBrush.Attribute("x").Value, out x);
                        RalraDor.dTP(XBrush.Attribute("y").Value, out y);
                        ((RadialGradientBrush)Br).Center = new Point(x, y);
                    }
                }
                foreach (XElement l in XBrush.Elements("gradientstop"))
                {
                    double offset = 0;
                    byte a = 255;
                    byte r = 255;
                    byte g = 255;
                    byte b = 255;
                    RalraDor.dTP(l.Attribute("offset").Value, out offset);
                    byte.TryParse(l.Attribute("a").Value, out a);
                    byte.TryParse(l.Attribute("r").Value, out r);
                    byte.TryParse(l.Attribute("g").Value, out g);
                    byte.TryParse(l.Attribute("b").Value, out b);
                    GradientStop gs = new GradientStop();
                    gs.Offset = offset;
                    gs.Color = Color.FromArgb(a, r, g, b);
                    Br.GradientStops.Add(gs);
                }
                return new DTOBrush(Br, null, "");
            }
            if (attr.Value == "3")
            {
                ImageBrush Br = new ImageBrush();
                string fn = null;
                // Both sourcetype and source are needed, otherwise ImageSource stays unset. Any
                // sourcetype other than "uri" is handled as a file name.
                if (XBrush.Attribute("sourcetype") != null && XBrush.Attribute("source") != null)
                {
                    if (XBrush.Attribute("sourcetype").Value == "uri")
                    {
                        // The stored value came from AbsoluteUri and may contain percent escapes.
                        // These are undone before the URI is rebuilt.
                        Uri uri = new Uri(Uri.UnescapeDataString(XBrush.Attribute("source").Value), UriKind.Absolute);
                        Br.ImageSource = new BitmapImage(uri);
                    }
                    else
                    {
                        // Only string sources set fn, so a uri-sourced brush comes back with a
                        // null file name, which matches what GetBrush records.
                        fn = XBrush.Attribute("source").Value;
                        string located = fn;
                        if (ImageFileLocate != null)
                        {
                            located = ImageFileLocate(fn);
                        }
                        BitmapImage bim = new BitmapImage(new Uri(located, UriKind.Absolute));
                        Br.ImageSource = bim;
                    }
                }
                // A stretch value outside "0" to "3" leaves the brush's default Stretch in place.
                switch (XBrush.Attribute("stretch").Value)
                {
                    case "0": Br.Stretch = Stretch.None; break;
                    case "1": Br.Stretch = Stretch.Uniform; break;
                    case "2": Br.Stretch = Stretch.UniformToFill; break;
                    case "3": Br.Stretch = Stretch.Fill; break;
                }
                if (XBrush.Attribute("alignmentx") != null)
                {
                    // Alignments are matched by exact name, and any other text falls back to
                    // Center.
                    Br.AlignmentX = XBrush.Attribute("alignmentx").Value == "Right" ? AlignmentX.Right :
                      (XBrush.Attribute("alignmentx").Value == "Left" ? AlignmentX.Left : AlignmentX.Center);
                }
                if (XBrush.Attribute("alignmenty") != null)
                {
                    Br.AlignmentY = XBrush.Attribute("alignmenty").Value == "Bottom" ? AlignmentY.Bottom :
                      (XBrush.Attribute("alignmenty").Value == "Top" ? AlignmentY.Top : AlignmentY.Center);
                }
                // Opacity is read from the opacity attribute and applied as it is read, with no
                // clamping here.
                double o = 1;
                RalraDor.dTP(XBrush.Attribute("opacity").Value, out o);
                Br.Opacity = o;
                // The returned DTOBrush keeps the unresolved name, so saving it again writes the
                // same source.
                return new DTOBrush(Br, fn, "");
            }
            // An unknown type code gives an opaque white solid brush instead of null.
            return new DTOBrush(new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), null, "");
        }
        /// <summary>
        /// To handle JSON read from objects like:
        /// "brush":{"id"=""; "type"=0;"color"=0}
        /// </summary>
        /// <param name="JBrush"></param>
        /// <returns></returns>

        public static DTOBrush FromJSON(JObject JBrush)
        {
            // Reads every value through GetJValue or GetJString by property name, and the type
            // codes match ToJSON. Each integer color channel is narrowed to a byte.
            int type = RalraDor.GetJValue<int>(JBrush, "type");
            switch (type)
            {
                case 0:
                    byte a = (byte)RalraDor.GetJValue<int>(JBrush, "a");
                    byte r = (byte)RalraDor.GetJValue<int>(JBrush, "r");
                    byte g = (byte)RalraDor.GetJValue<int>(JBrush, "g");
                    byte b = (byte)RalraDor.GetJValue<int>(JBrush, "b");
                    return new DTOBrush(new SolidColorBrush(Color.FromArgb(a, r, g, b)), null, "");
                case 1:
                case 2:
                    GradientBrush Br;
                    if (type == 1)
                    {
                        Br = new LinearGradientBrush();
                        double x1 = RalraDor.GetJValue<double>(JBrush, "x1");
                        double y1 = RalraDor.GetJValue<double>(JBrush, "y1");
                        double x2 = RalraDor.GetJValue<double>(JBrush, "x2");
                        double y2 = RalraDor.GetJValue<double>(JBrush, "y2");
                        ((LinearGradientBrush)Br).StartPoint = new System.Windows.Point(x1, y1);
                        ((LinearGradientBrush)Br).EndPoint = new System.Windows.Point(x2, y2);
                    }
                    else
                    {
                        Br = new RadialGradientBrush();
                        // The radial centre is set only when both x and y are present as numbers.
                        // Otherwise the default centre remains.
                        if (RalraDor.GetJValue<double?>(JBrush, "x") != null)
                        {
                            if (RalraDor.GetJValue<double?>(JBrush, "y") != null)
                            {
                                ((RadialGradientBrush)Br).Center = new Point(RalraDor.GetJValue<double>(JBrush, "x"), RalraDor.GetJValue<double>(JBrush, "y"));
                            }
                        }
                    }
                    // The stops come from the "grads" array, and the "gradients" count is not
                    // used. A missing or non-array value gives a brush with no stops.
                    JToken bt = JBrush["grads"];
                    if (bt != null && bt is JArray)
                    {
                        // Each array item is cast to JObject, so every entry must be an object.
                        foreach (JObject l in bt)
                        {
                            double offset = RalraDor.GetJValue<double>(l, "offset");
                            a = (byte)RalraDor.GetJValue<int>(l, "a");
                            r = (byte)RalraDor.GetJValue<int>(l, "r");
                            g = (byte)RalraDor.GetJValue<int>(l, "g");
                            b = (byte)RalraDor.GetJValue<int>(l, "b");
                            GradientStop gs = new GradientStop();
                            gs.Offset = offset;
                            gs.Color = Color.FromArgb(a, r, g, b);
                            Br.GradientStops.Add(gs);
                        }
                    }
                    return new DTOBrush(Br, null, "");
                case 3:
                    ImageBrush brush = new ImageBrush();
                    string fn = null;
                    // Same source rules as FromXElement: both properties are needed, "uri" is
                    // unescaped and used directly, and anything else goes through ImageFileLocate
                    // as a file name.
                    if (RalraDor.GetJString(JBrush, "sourcetype") != null && RalraDor.GetJString(JBrush, "source") != null)
                    {
                        if (RalraDor.GetJString(JBrush, "sourcetype") == "uri")
                        {
                            Uri uri = new Uri(Uri.UnescapeDataString(RalraDor.GetJString(JBrush, "source")), UriKind.Absolute);
                            brush.ImageSource = new BitmapImage(uri);
                        }
                        else
                        {
                            fn = RalraDor.GetJString(JBrush, "source");
                            string located = fn;
                            if (ImageFileLocate != null)
                            {
                                located = ImageFileLocate(fn);
                            }
                            BitmapImage bim = new BitmapImage(new Uri(located, UriKind.Absolute));
                            brush.ImageSource = bim;
                        }
                    }
                    // A stretch outside 0 to 3 leaves the brush's default Stretch.
                    int stretch = RalraDor.GetJValue<int>(JBrush, "stretch");
                    switch (stretch)
                    {
                        case 0: brush.Stretch = Stretch.None; break;
                        case 1: brush.Stretch = Stretch.Uniform; break;
                        case 2: brush.Stretch = Stretch.UniformToFill; break;
                        case 3: brush.Stretch = Stretch.Fill; break;
                    }
                    if (RalraDor.GetJString(JBrush, "alignmentx") != null)
                    {
                        switch (RalraDor.GetJString(JBrush, "alignmentx"))
                        {
                            case "Right": brush.AlignmentX = AlignmentX.Right; break;
                            case "Left": brush.AlignmentX = AlignmentX.Left; break;
                            default: brush.AlignmentX = AlignmentX.Center; break;
                        }
                    }
                    if (RalraDor.GetJString(JBrush, "alignmenty") != null)
                    {
                        switch (RalraDor.GetJString(JBrush, "alignmenty"))
                        {
                            case "Top": brush.AlignmentY = AlignmentY.Top; break;
                            case "Bottom": brush.AlignmentY = AlignmentY.Bottom; break;
                            default: brush.AlignmentY = AlignmentY.Center; break;
                        }
                    }
                    // Opacity is taken as it is read, the same as in the XML path.
                    double o = RalraDor.GetJValue<double>(JBrush, "opacity");
                    brush.Opacity = o;
                    return new DTOBrush(brush, fn, "");
                default:
                    // An unknown type code gives an opaque white solid brush, the same as in
                    // FromXElement.
                    return new DTOBrush(new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), null, "");
            }
        }
        /// <summary>
        /// Get type of brush
        /// </summary>
        /// <param name="br">Brush</param>
        /// <returns>0-solid color brush, 1 - linear gradient, 2 - radial gradient, 3 - imagebrush</returns>

        public static int GetBrushType(System.Windows.Media.Brush br)
        {
            // Returns the same codes used by GetBrush and the serializers. A null brush, or any
            // kind other than linear, radial or image, gives 0, the solid code.
            if (br is System.Windows.Media.LinearGradientBrush) return 1;
            if (br is System.Windows.Media.RadialGradientBrush) return 2;
            if (br is System.Windows.Media.ImageBrush) return 3;
            return 0;
        }
        /// <summary>
        /// Get type of brush
        /// </summary>
        /// <param name="br">brush DTO</param>
        /// <returns>0-solid color brush, 1 - linear gradient, 2 - radial gradient, 3 - imagebrush</returns>

        public static int GetBrushType(DTOBrush br)
        {
            // Checks the wrapped brush in the same order as the overload above. br itself must not
            // be null.
            if (br.brush is System.Windows.Media.LinearGradientBrush) return 1;
            if (br.brush is System.Windows.Media.RadialGradientBrush) return 2;
            if (br.brush is System.Windows.Media.ImageBrush) return 3;
            return 0;
        }

        /// <summary>
        /// Shared background for SelectColor and SelectBrush windows. Each dialog reads it when
        /// opened, so a change affects later dialogs only.
        /// </summary>
        public static Brush DialogsBG = new SolidColorBrush(Color.FromArgb(255, 244, 244, 222));
    }
}
