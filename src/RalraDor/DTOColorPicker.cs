/*
 * Builds a colour picker as a Grid: a palette of 16-pixel swatches in the top row, four sliders
 * with text boxes below it for red, green, blue and alpha, and a 70-pixel preview rectangle to
 * their right. Clicking a swatch pushes its channels into the sliders. Each slider's ValueChanged
 * handler rebuilds the preview brush by replacing one channel of its current colour, then echoes
 * the byte into its text box. A text box pushes its value back into its slider on LostFocus. Every
 * handler casts SelectedColor.Fill to SolidColorBrush, so the preview must only ever hold one.
 */
using System;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using Community.VisualStudio.Toolkit;

namespace RalraDor
{
    public class DTOColorPicker : Grid, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name only when at least one handler is attached.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Holds the palette swatches: 18 rows, plus one column for each pass of the constructor's
        /// generating loop.
        /// </summary>
        public Grid ColorsGrid = new Grid();
        public Grid More_Colors = new Grid();

        public Slider Red { get; set; } = new Slider
        {
            FlowDirection = FlowDirection.LeftToRight,
            Width = 100,
            Minimum = 0,
            Maximum = 255,
            Value = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        public Slider Green { get; set; } = new Slider
        {
            FlowDirection = FlowDirection.LeftToRight,
            Width = 100,
            Minimum = 0,
            Maximum = 255,
            Value = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        public Slider Blue { get; set; } = new Slider
        {
            FlowDirection = FlowDirection.LeftToRight,
            Width = 100,
            Minimum = 0,
            Maximum = 255,
            Value = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// The alpha slider starts at 255, so the picker begins opaque.
        /// </summary>
        public Slider Transp { get; set; } = new Slider
        {
            FlowDirection = FlowDirection.LeftToRight,
            Width = 100,
            Minimum = 0,
            Maximum = 255,
            Value = 255,
            VerticalAlignment = VerticalAlignment.Center
        };
        public int A;
        public int R, G, B;

        /// <summary>
        /// Starts as opaque black, matching the sliders' initial values of 0, 0, 0 and 255.
        /// </summary>
        public Rectangle SelectedColor = new Rectangle() { Fill = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)) };

        public dtovTextBox txRed = new dtovTextBox()
        {
            Width = 30,
            Margin = new Thickness(2, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        public dtovTextBox txGreen = new dtovTextBox()
        {
            Width = 30,
            Margin = new Thickness(2, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        public dtovTextBox txBlue = new dtovTextBox()
        {
            Width = 30,
            Margin = new Thickness(2, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        public dtovTextBox txTransp = new dtovTextBox()
        {
            Width = 30,
            Margin = new Thickness(2, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        /// <summary>
        /// Each box's text is captured when it gains focus. LostFocus compares against it after
        /// trimming, so leaving a box without editing it does not reparse or reformat the text.
        /// </summary>
        private string _lastRed = "";
        private string _lastGreen = "";
        private string _lastBlue = "";
        private string _lastTransp = "";
        public DTOColorPicker()
        {
            // In the outer layout, column 0 holds the slider rows and column 1 the preview. Row 0
            // is star-sized for the palette, and every later row is 30 pixels high.
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition());

            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions[1].Height = new GridLength(30);

            Grid gr = new Grid();
            gr.ColumnDefinitions.Add(new ColumnDefinition());
            ColorsGrid.Margin = new Thickness(5);

            // Rows 0 to 7 are tints above the base colour, row 8 is the base, and rows 9 to 17 are
            // shades below it.
            for (int i = 0; i < 18; i++)
            {
                ColorsGrid.RowDefinitions.Add(new RowDefinition());
            }
            // r, g and b are loop state, not the swatch channels directly; starting them all at
            // 255 makes column 0 white.
            int r = 255, g = 255, b = 255;

            string till = "red";

            int j = -1;

            // Each pass adds one palette column, then advances the state by 64 within the current
            // phase. A phase ends when a step overshoots, and the switch sets the starting values
            // of the next phase. The loop makes 29 columns: white, red at column 4, yellow at 8,
            // green at 12, cyan at 16, blue at 20, magenta at 24 and white again at 28. After
            // that, r exceeds 255 and the loop breaks.
            while (true)
            {
                j++;
                ColorsGrid.ColumnDefinitions.Add(new ColumnDefinition());
                // The base colour permutes the state: the red channel comes from b, green from r
                // and blue from g. For example, column 1 has b=255, r=191 and g=191, so its base
                // is 255,191,191.
                int r2 = b;
                int gr2 = r;
                int bl2 = g;

                // In the darker half, each channel drops by 32 per row from row 8 down to row 17.
                // Values are clamped at 0 before the byte cast, so they cannot wrap. Row 17 is the
                // base minus 288, so it is always black.
                for (int i2 = 8; i2 < 18; i2++)
                {
                    if (r2 < 0)
                        r2 = 0;
                    if (gr2 < 0)
                        gr2 = 0;
                    if (bl2 < 0)
                        bl2 = 0;

                    Rectangle rc = new Rectangle();
                    rc.Width = 16;
                    rc.Height = 16;
                    rc.Fill = new SolidColorBrush(Color.FromArgb(255, (byte)r2, (byte)gr2, (byte)bl2));
                    rc.MouseLeftButtonUp += rc_MouseLeftButtonUp;
                    ColorsGrid.Children.Add(rc);
                    Grid.SetRow(rc, i2);
                    Grid.SetColumn(rc, j);

                    r2 -= 32;
                    gr2 -= 32;
                    bl2 -= 32;
                }
                // The lighter half restarts from the base plus 32 and works upward from row 7 to
                // row 0, clamped at 255. Row 0 is the base plus 256, so it is always white. For
                // pure red (column 4), row 7 is 255,32,32.
                r2 = b + 32;
                gr2 = r + 32;
                bl2 = g + 32;
                for (int i2 = 7; i2 >= 0; i2--)
                {
                    if (r2 > 255)
                        r2 = 255;
                    if (gr2 > 255)
                        gr2 = 255;
                    if (bl2 > 255)
                        bl2 = 255;

                    Rectangle rc = new Rectangle();
                    rc.Width = 16;
                    rc.Height = 16;
                    rc.Fill = new SolidColorBrush(Color.FromArgb(255, (byte)r2, (byte)gr2, (byte)bl2));
                    rc.MouseLeftButtonUp += rc_MouseLeftButtonUp;
                    ColorsGrid.Children.Add(rc);
                    Grid.SetRow(rc, i2);
                    Grid.SetColumn(rc, j);

                    r2 += 32;
                    gr2 += 32;
                    bl2 += 32;
                }
                // Falling phases test r < -1 rather than r < 0 because 63 - 64 = -1. That step is
                // clamped to 0 and the phase makes one more column at exactly 0; only the next
                // step, to -64, switches phase. Rising phases land exactly on 255 (63 + 3 × 64)
                // and switch on the following step, which gives 319.
                if (till == "red")
                {
                    r -= 64;
                    g -= 64;
                    if (r < -1)
                    {
                        till = "yellow";
                        g = 0;
                        r = 63;
                    }
                    else if (r < 0)
                    {
                        r = 0;
                        g = 0;
                    }
                }
                else
                if (till == "yellow")
                {
                    // In this phase g is already 0 and b is 255, so raising r moves the green
                    // channel from 63 to 255. Columns 5 to 8 therefore run from 255,63,0 to
                    // yellow.
                    r += 64;
                    if (r > 255)
                    {
                        till = "green";
                        r = 255;
                        b = 191;
                    }
                }
                else
                if (till == "green")
                {
                    b -= 64;
                    if (b < -1)
                    {
                        till = "cyan";
                        b = 0;
                        g = 63;
                    }
                    else if (b < 0)
                    {
                        b = 0;
                    }
                }
                else
                if (till == "cyan")
                {
                    g += 64;
                    if (g > 255)
                    {
                        till = "blue";
                        g = 255;
                        r = 191;
                    }
                }
                else
                if (till == "blue")
                {
                    r -= 64;
                    if (r < -1)
                    {
                        till = "violet";
                        r = 0;
                        b = 63;
                    }
                    else if (r < 0)
                    {
                        r = 0;
                    }
                }
                else
                if (till == "violet")
                {
                    b += 64;
                    if (b > 255)
                    {
                        till = "black";
                        b = 255;
                        r = 63;
                    }
                }
                else
                {
                    // In the last phase b and g are both 255, so raising r from 63 lifts the green
                    // channel back to 255 and ends the palette on white before the break.
                    r += 64;
                    if (r > 255)
                        break;
                }
            }
            // The palette sits in a one-column wrapper grid that spans both outer columns in row
            // 0.
            gr.Children.Add(ColorsGrid);
            Children.Add(gr);
            Grid.SetColumnSpan(gr, 2);

            // Adds four more 30-pixel rows, giving rows 1 to 5; the slider rows use 1 to 4.
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(30) });
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(30) });
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(30) });
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(30) });

            StackPanel SP = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
            };
            dtovTextBlock tx = new dtovTextBlock()
            {
                Margin = new Thickness(3),
                Text = "Red",
                Width = 100,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.Red),
            };
            SP.Children.Add(tx);
            SP.Children.Add(Red);
            SP.Children.Add(txRed);
            Children.Add(SP);
            Grid.SetRow(SP, 1);

            StackPanel SP2 = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
            };
            dtovTextBlock tx2 = new dtovTextBlock()
            {
                Margin = new Thickness(3),
                Text = "Green",
                Width = 100,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.Green),
            };
            SP2.Children.Add(tx2);
            SP2.Children.Add(Green);
            SP2.Children.Add(txGreen);
            Children.Add(SP2);
            Grid.SetRow(SP2, 2);

            StackPanel SP3 = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
            };
            dtovTextBlock tx3 = new dtovTextBlock()
            {
                Margin = new Thickness(3),
                Text = "Blue",
                Width = 100,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.Blue),
            };
            SP3.Children.Add(tx3);
            SP3.Children.Add(Blue);
            SP3.Children.Add(txBlue);
            Children.Add(SP3);
            Grid.SetRow(SP3, 3);

            StackPanel SP4 = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
            };
            dtovTextBlock tx4 = new dtovTextBlock()
            {
                Margin = new Thickness(3),
                Text = "Transparency",
                Width = 100,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.Gray),
            };
            SP4.Children.Add(tx4);
            SP4.Children.Add(Transp);
            SP4.Children.Add(txTransp);
            Children.Add(SP4);
            Grid.SetRow(SP4, 4);

            SelectedColor.Height = 70;
            SelectedColor.Width = 70;
            SelectedColor.VerticalAlignment = VerticalAlignment.Center;
            SelectedColor.HorizontalAlignment = HorizontalAlignment.Center;


            txRed.LostFocus += (s, a) =>
            {
                // Leaving the box without an edit (the same text after trimming) is ignored, so an
                // already formatted value is not rounded or set again.
                if ((_lastRed ?? "").Trim() == (txRed.Text ?? "").Trim())
                    return;
                double d = 0;
                // A failed parse leaves d at 0, so non-numeric text sets the channel to 0.
                double.TryParse(txRed.Text, out d);
                // Halves round away from zero, so 12.5 becomes 13.
                d = Math.Round(d, 0, MidpointRounding.AwayFromZero);
                // Only the displayed text is clamped, not d itself. For example, "300" shows 255,
                // but 300 is still passed to the slider.
                if (d < 0)
                    txRed.Text = "0";
                else if (d > 255)
                    txRed.Text = "255";
                else
                    txRed.Text = d.ToString("n0");
                // The slider coerces out-of-range values into its 0 to 255 range. When its value
                // actually changes, its ValueChanged handler overwrites this text box again with
                // the byte value.
                Red.Value = d;
            };

            txGreen.LostFocus += (s, a) =>
            {
                if ((_lastGreen ?? "").Trim() == (txGreen.Text ?? "").Trim())
                    return;
                double d = 0;
                double.TryParse(txGreen.Text, out d);
                d = Math.Round(d, 0, MidpointRounding.AwayFromZero);
                if (d < 0)
                    txGreen.Text = "0";
                else if (d > 255)
                    txGreen.Text = "255";
                else
                    txGreen.Text = d.ToString("n0");
                Green.Value = d;
            };

            txBlue.LostFocus += (s, a) =>
            {
                if ((_lastBlue ?? "").Trim() == (txBlue.Text ?? "").Trim())
                    return;
                double d = 0;
                double.TryParse(txBlue.Text, out d);
                d = Math.Round(d, 0, MidpointRounding.AwayFromZero);
                if (d < 0)
                    txBlue.Text = "0";
                else if (d > 255)
                    txBlue.Text = "255";
                else
                    txBlue.Text = d.ToString("n0");
                Blue.Value = d;
            };

            // Follows the same rules as the red box, but feeds the alpha slider.
            txTransp.LostFocus += (s, a) =>
            {
                if ((_lastTransp ?? "").Trim() == (txTransp.Text ?? "").Trim())
                    return;
                double d = 0;
                double.TryParse(txTransp.Text, out d);
                d = Math.Round(d, 0, MidpointRounding.AwayFromZero);
                if (d < 0)
                    txTransp.Text = "0";
                else if (d > 255)
                    txTransp.Text = "255";
                else
                    txTransp.Text = d.ToString("n0");
                Transp.Value = d;
            };
            // Stores the text for the unchanged-text check in LostFocus, and selects all of it so
            // typing replaces it.
            txRed.GotFocus += (s, a) =>
            {
                _lastRed = txRed.Text;
                ((TextBox)s).SelectAll();
            };

            txGreen.GotFocus += (s, a) =>
            {
                _lastGreen = txGreen.Text;
                ((TextBox)s).SelectAll();
            };

            txBlue.GotFocus += (s, a) =>
            {
                _lastBlue = txBlue.Text;
                ((TextBox)s).SelectAll();
            };

            txTransp.GotFocus += (s, a) =>
            {
                _lastTransp = txTransp.Text;
                ((TextBox)s).SelectAll();
            };

            Transp.ValueChanged += Transp_ValueChanged;
            // Each colour slider rebuilds the preview from its current colour, replacing only one
            // channel, so the other channels and alpha are kept. The byte cast truncates a dragged
            // value such as 127.8 to 127.
            Red.ValueChanged += (s, a) =>
            {
                Color c = ((SolidColorBrush)SelectedColor.Fill).Color;
                SelectedColor.Fill = new SolidColorBrush(Color.FromArgb(c.A, (byte)Red.Value, c.G, c.B));
                // Setting Text here does not raise LostFocus, so it does not feed back into the
                // slider.
                txRed.Text = ((byte)Red.Value).ToString();
            };
            Green.ValueChanged += (s, a) =>
            {
                Color c = ((SolidColorBrush)SelectedColor.Fill).Color;
                SelectedColor.Fill = new SolidColorBrush(Color.FromArgb(c.A, c.R, (byte)Green.Value, c.B));
                txGreen.Text = ((byte)Green.Value).ToString();
            };
            Blue.ValueChanged += (s, a) =>
            {
                Color c = ((SolidColorBrush)SelectedColor.Fill).Color;
                SelectedColor.Fill = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, (byte)Blue.Value));
                txBlue.Text = ((byte)Blue.Value).ToString();
            };
            // The preview sits in column 1 and spans the four slider rows.
            Children.Add(SelectedColor);
            Grid.SetColumn(SelectedColor, 1);
            Grid.SetRow(SelectedColor, 1);
            Grid.SetRowSpan(SelectedColor, 4);
        }
        /// <summary>
        /// The alpha counterpart of the colour handlers replaces only A. A value of 0 makes the
        /// preview invisible while keeping its R, G and B.
        /// </summary>
        private void Transp_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Color c = ((SolidColorBrush)SelectedColor.Fill).Color;
            SelectedColor.Fill = new SolidColorBrush(Color.FromArgb((byte)Transp.Value, c.R, c.G, c.B));
            txTransp.Text = ((byte)Transp.Value).ToString();
        }

        /// <summary>
        /// Copies a swatch into the sliders. Alpha is set to 255 first, then each channel's
        /// ValueChanged fires in turn and updates the preview and its text box. The final line sets
        /// the fill outright, which still gives the clicked colour when the sliders already held
        /// those values and raised no event.
        /// </summary>
        private void rc_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Color c = ((SolidColorBrush)((Rectangle)sender).Fill).Color;
            Transp.Value = 255;
            Red.Value = c.R;
            Green.Value = c.G;
            Blue.Value = c.B;
            SelectedColor.Fill = new SolidColorBrush(c);
        }

    }
}
