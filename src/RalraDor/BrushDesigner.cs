/*
 * Builds a WPF editor, hosted in a Grid, for a fill brush that can be a solid colour, a linear
 * gradient, a radial gradient or an image, and shows the result in a 200x200 preview rectangle.
 * The constructor lays out the controls: a radio group picks the kind of brush, and ShowStatus
 * shows the matching settings panel. The editing handlers rebuild Preview.Fill from the current
 * state of the controls, mostly by collecting the gradient colours and calling
 * DTOBrushes.GetBrush. They fall back to plain white when there is no input or the input is
 * unusable. Callers load a brush with SetBrush and read it back with GetBrush, which wraps
 * Preview.Fill, so the preview itself is the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace RalraDor
{
    /// <summary>
    /// Брашь дизайнер = создание фонов
    /// </summary>
    public class BrushDesigner : Grid
    {
        /// <summary>
        /// Its Fill is the designed brush: GetBrush wraps whatever the most recent handler assigned
        /// here.
        /// </summary>
        public Rectangle Preview = new Rectangle();
        /// <summary>
        /// The four radio buttons share one GroupName, so at most one is checked. Button 0 is solid
        /// colour, 1 linear, 2 radial and 3 image; the handlers pass 1 to GetBrush when BType1 is
        /// checked and 2 otherwise, and 3 for the image.
        /// </summary>
        public RadioButton BType0 = new RadioButton();
        public RadioButton BType1 = new RadioButton();
        public RadioButton BType2 = new RadioButton();
        public RadioButton BType3 = new RadioButton();
        /// <summary>
        /// Its color.Fill is read back with an 'as SolidColorBrush' cast, so it must hold a
        /// SolidColorBrush.
        /// </summary>
        public DTOColorSelector SolidBrushColor = new DTOColorSelector();
        /// <summary>
        /// Every item must be a DTOColorSelector whose color.Fill is a SolidColorBrush, because the
        /// colour loops cast with 'as' and then dereference; any other item makes them throw
        /// NullReferenceException.
        /// </summary>
        public ListBox GradientBrushColors = new ListBox();
        /// <summary>
        /// The handlers read this with int.Parse after checking only for empty text, so the text is
        /// expected to be numeric.
        /// </summary>
        public TextBoxMasked Stop_Count = new TextBoxMasked();
        /// <summary>
        /// Centre of the radial gradient. It starts at 0.5, moves in steps of 0.1 and is kept
        /// within 0..1 by the arrow handlers.
        /// </summary>
        public double CenterX = 0.5;
        public double CenterY = 0.5;
        /// <summary>
        /// Start point of the linear gradient. It defaults to (0,0), and the rotate handlers walk
        /// it in steps of 0.1 along the edge of the unit square.
        /// </summary>
        public double X;
        public double Y;
        /// <summary>
        /// Read-only to the user; only CM_IFile_Click and SetBrush fill it. Empty text means the
        /// image mode has no source and the preview turns white.
        /// </summary>
        public TextBox ImageFile = new TextBox();
        /// <summary>
        /// Added to the layout only when DTOBrushes.IsDevelopment is set, but GetBrush passes its
        /// text in every mode.
        /// </summary>
        public TextBox AssemblyPath = new TextBox();
        /// <summary>
        /// Index 0 is no stretch, 1 Uniform, 2 UniformToFill and 3 Fill. SetBrush maps brush
        /// stretches back using the same order.
        /// </summary>
        public ComboBox IBStretch = new ComboBox();
        /// <summary>
        /// The index order is Center, then the eight edges clockwise from Top-Left. SetBrush maps
        /// each AlignmentX/AlignmentY pair onto these indexes.
        /// </summary>
        public ComboBox IBAlign = new ComboBox();
        public Slider IBOpacity = new Slider();
        /// <summary>
        /// The three panels sit in the same grid cell, and ShowStatus makes at most one of them
        /// visible.
        /// </summary>
        StackPanel SolidBrushPanel = new StackPanel { Orientation = Orientation.Horizontal };
        StackPanel GradientBrushPanel = new StackPanel();
        StackPanel ImageBrushPanel = new StackPanel();
        /// <summary>
        /// Holds the two rotate buttons, which are used for the linear gradient only.
        /// </summary>
        StackPanel gbrt = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// The arrow buttons are fields, not locals, so that ShowStatus can hide them for the
        /// linear gradient.
        /// </summary>
        Button CM_MTop = new Button { VerticalContentAlignment = VerticalAlignment.Center };
        StackPanel SP_RdGB_LR = new StackPanel();
        Button CM_MBottom = new Button { VerticalAlignment = VerticalAlignment.Center };

        /// <summary>
        /// Directory of the last image chosen, reused as the InitialDirectory of the next file
        /// dialog.
        /// </summary>
        string LastImagePath = "";

        /// <summary>
        /// Event handlers are attached at the very end, after the default values are set. Because
        /// of this, the initial choices (BType0 checked, index 2, opacity 1) do not trigger a
        /// preview rebuild, and the initial panel visibility is set by hand.
        /// </summary>
        public BrushDesigner() : base()
        {
            MinWidth = 450;
            MinHeight = 500;

            Preview.Width = 200;
            Preview.Height = 200;

            Preview.Fill = new SolidColorBrush(Colors.White);

            // Row 0 holds the preview, which is never given a row so it stays in row 0. Row 1
            // holds the brush-type grid.
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition());
            Preview.Margin = new Thickness(5);

            Children.Add(Preview);

            BType0.GroupName = "BrushTypeGroup"; BType1.GroupName = "BrushTypeGroup"; BType2.GroupName = "BrushTypeGroup"; BType3.GroupName = "BrushTypeGroup";
            TextBlock lb = new TextBlock();
            lb.Text = "Fill:";
            BType0.Content = "No gradients. Color."; BType1.Content = "Linear gradients"; BType2.Content = "Radial gradients"; BType3.Content = "Image";

            StackPanel btypes = new StackPanel();
            btypes.Margin = new Thickness(5);
            btypes.VerticalAlignment = VerticalAlignment.Center;

            btypes.Children.Add(lb);
            btypes.Children.Add(BType0);
            btypes.Children.Add(BType1);
            btypes.Children.Add(BType2);
            btypes.Children.Add(BType3);

            Label cl_lb = new Label { VerticalAlignment = VerticalAlignment.Center, Content = "Color" };

            SolidBrushPanel.Children.Add(cl_lb);
            SolidBrushPanel.Children.Add(SolidBrushColor);
            SolidBrushPanel.VerticalAlignment = VerticalAlignment.Center;
            TextBlock g_lb = new TextBlock(); g_lb.Text = "Gradient colors";
            GradientBrushPanel.Children.Add(g_lb);
            GradientBrushPanel.VerticalAlignment = VerticalAlignment.Center;

            StackPanel gradientColorButtons = new StackPanel();
            Button PlusB = new Button { VerticalContentAlignment = VerticalAlignment.Center, Width = 15, Padding = new Thickness(1), Content = "+", Margin = new Thickness(1, 0, 1, 1) };
            Button MinusB = new Button { VerticalContentAlignment = VerticalAlignment.Center, Width = 15, Padding = new Thickness(1), Content = "-", Margin = new Thickness(1, 0, 1, 1) };
            gradientColorButtons.Children.Add(PlusB);
            gradientColorButtons.Children.Add(MinusB);

            GradientBrushColors.Width = 111;
            GradientBrushColors.HorizontalAlignment = HorizontalAlignment.Left;
            GradientBrushColors.Height = 100;

            StackPanel colors_StackPanel = new StackPanel();
            colors_StackPanel.Orientation = Orientation.Horizontal;
            colors_StackPanel.Children.Add(GradientBrushColors); colors_StackPanel.Children.Add(gradientColorButtons);

            GradientBrushPanel.Children.Add(colors_StackPanel);

            TextBlock gbc_lb = new TextBlock(); gbc_lb.Text = "Gradient count";
            GradientBrushPanel.Children.Add(gbc_lb);
            Stop_Count.Width = 30;
            // Starts at two stops, which matches what Clear resets to.
            Stop_Count.Text = "2";
            Stop_Count.Mask = "99";
            Stop_Count.LostFocus += Stop_Count_LostFocus;
            Stop_Count.HorizontalAlignment = HorizontalAlignment.Left;
            GradientBrushPanel.Children.Add(Stop_Count);
            gbrt.Orientation = Orientation.Horizontal;
            gbrt.Margin = new Thickness(0, 5, 0, 0);

            Button CM1 = new Button { VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 1, 1) };
            Image CM1_img = new Image { Stretch = Stretch.Uniform, Height = 15, Width = 15 };
            // The icons load as pack resources from the assembly named by RalraDor.asmnm.
            CM1_img.Source = new BitmapImage(new Uri("pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/RotateRight.png", UriKind.Absolute));
            CM1.Content = CM1_img;
            CM1.Click += CM_RtR_Click;
            gbrt.Children.Add(CM1); RenderOptions.SetBitmapScalingMode(CM1_img, BitmapScalingMode.HighQuality);

            Button CM2 = new Button { VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 1, 1) };
            Image CM2_img = new Image { Stretch = Stretch.Uniform, Height = 15, Width = 15 };
            CM2_img.Source = new BitmapImage(new Uri("pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/RotateLeft.png", UriKind.Absolute));
            CM2.Content = CM2_img;
            CM2.Click += CM_RtL_Click;
            gbrt.Children.Add(CM2); RenderOptions.SetBitmapScalingMode(CM2_img, BitmapScalingMode.HighQuality);

            GradientBrushPanel.Children.Add(gbrt);

            StackPanel Buttons = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(33, 7, 0, 0) };

            Image Mtop = new Image(); Mtop.Stretch = Stretch.None; Mtop.Source = new BitmapImage(new Uri("pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/MoveTop.png", UriKind.Absolute));
            CM_MTop.Content = Mtop;
            CM_MTop.Click += CM_MTop_Click;
            CM_MTop.HorizontalAlignment = HorizontalAlignment.Center;
            Buttons.Children.Add(CM_MTop); RenderOptions.SetBitmapScalingMode(Mtop, BitmapScalingMode.NearestNeighbor);

            SP_RdGB_LR.Orientation = Orientation.Horizontal;

            Image CM_MLeft = new Image(); CM_MLeft.Stretch = Stretch.None; CM_MLeft.Source = new BitmapImage(new Uri("pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/MoveLeft.png", UriKind.Absolute));
            Button CM_MLeft_B = new Button { VerticalContentAlignment = VerticalAlignment.Center };
            CM_MLeft_B.Content = CM_MLeft;
            CM_MLeft_B.Click += CM_MLeft_Click;
            SP_RdGB_LR.Children.Add(CM_MLeft_B); RenderOptions.SetBitmapScalingMode(CM_MLeft, BitmapScalingMode.NearestNeighbor);

            Button CM_MRight_B = new Button { VerticalContentAlignment = VerticalAlignment.Center };
            Image CM_MRight_I = new Image(); CM_MRight_I.Stretch = Stretch.None;
            // Only the left margin changes. The 20-unit gap separates the left and right arrows
            // under the top and bottom ones.
            CM_MRight_B.Margin = new Thickness(20, CM_MRight_B.Margin.Top, CM_MRight_B.Margin.Right, CM_MRight_B.Margin.Bottom);
            CM_MRight_I.Source = new BitmapImage(new Uri("pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/MoveRight.png", UriKind.Absolute));
            CM_MRight_B.Content = CM_MRight_I;
            CM_MRight_B.Click += CM_MRight_Click;
            SP_RdGB_LR.Children.Add(CM_MRight_B); RenderOptions.SetBitmapScalingMode(CM_MRight_I, BitmapScalingMode.NearestNeighbor);
            SP_RdGB_LR.HorizontalAlignment = HorizontalAlignment.Center;
            Buttons.Children.Add(SP_RdGB_LR);

            Image MBottom = new Image(); MBottom.Stretch = Stretch.None; MBottom.Source = new BitmapImage(new Uri("pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/MoveBottom.png", UriKind.Absolute)); CM_MBottom.Content = MBottom;
            CM_MBottom.Click += CM_MBottom_Click;
            CM_MBottom.HorizontalAlignment = HorizontalAlignment.Center;
            Buttons.Children.Add(CM_MBottom); RenderOptions.SetBitmapScalingMode(MBottom, BitmapScalingMode.NearestNeighbor);

            GradientBrushPanel.Children.Add(Buttons);

            Grid imifile = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            imifile.ColumnDefinitions.Add(new ColumnDefinition());
            // The fixed 30-unit second column keeps the "..." button beside the path box.
            imifile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

            ImageFile.AcceptsReturn = false;
            ImageFile.TextWrapping = TextWrapping.Wrap;
            ImageFile.IsReadOnly = true;
            ImageFile.Height = 58;

            imifile.Children.Add(ImageFile);

            Button Sel_File = new Button { ToolTip = "Select file", Width = 18, VerticalAlignment = VerticalAlignment.Center };
            Sel_File.Content = "...";
            Sel_File.Click += CM_IFile_Click;
            imifile.Children.Add(Sel_File);

            Grid.SetColumn(Sel_File, 1);

            TextBlock ImageFile_Label = new TextBlock(); ImageFile_Label.Text = "File";
            ImageBrushPanel.Children.Add(ImageFile_Label);
            ImageBrushPanel.Children.Add(imifile);

            IBStretch.Items.Add("No stretch");
            IBStretch.Items.Add("Uniform");
            IBStretch.Items.Add("Uniform to fill");
            IBStretch.Items.Add("Fill");

            // The default is set before SelectionChanged is attached, so it does not rebuild the
            // preview.
            IBStretch.SelectedIndex = 2;
            IBStretch.SelectionChanged += IBStretch_SelectionChanged;
            IBStretch.Margin = new Thickness(0, 5, 0, 0);

            ImageBrushPanel.Children.Add(IBStretch);

            IBAlign.Items.Add("Center"); IBAlign.Items.Add("Top-Left");
            IBAlign.Items.Add("Top"); IBAlign.Items.Add("Top-Right");
            IBAlign.Items.Add("Right"); IBAlign.Items.Add("Bottom-Right");
            IBAlign.Items.Add("Bottom"); IBAlign.Items.Add("Bottom-Left");
            IBAlign.Items.Add("Left");

            IBAlign.Margin = new Thickness(0, 5, 0, 0);

            IBAlign.SelectedIndex = 0;
            IBAlign.SelectionChanged += IBAlign_SelectionChanged;
            ImageBrushPanel.Children.Add(IBAlign);

            ImageBrushPanel.Children.Add(new TextBlock { Padding = new Thickness(0, 5, 0, 0), Text = "Transparency" });
            IBOpacity.Orientation = Orientation.Horizontal;
            IBOpacity.Minimum = 0;
            IBOpacity.Maximum = 1;
            // Value is set to 1 before ValueChanged is attached, for the same reason as the combo
            // boxes.
            IBOpacity.Value = 1;

            IBOpacity.ValueChanged += IBOpacity_ValueChanged;

            ImageBrushPanel.Children.Add(IBOpacity);
            // The assembly path box exists in the layout only in development mode.
            if (DTOBrushes.IsDevelopment)
            {
                ImageBrushPanel.Children.Add(new TextBlock { Padding = new Thickness(0, 2, 0, 0), Text = "Path in Assembly (pack://application:,,,/ ...)" });

                AssemblyPath.AcceptsReturn = false;
                AssemblyPath.TextWrapping = TextWrapping.Wrap;
                AssemblyPath.Height = 58;

                ImageBrushPanel.Children.Add(AssemblyPath);
            }

            // Only the solid panel starts visible, matching BType0, which is checked below while
            // the Checked handlers are not yet attached.
            ImageBrushPanel.Visibility = Visibility.Collapsed;

            // main grid
            Grid brushTypeGrid = new Grid();
            // The radio list takes 2 parts of the width and the settings panels 3.
            brushTypeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            brushTypeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            brushTypeGrid.Children.Add(btypes);

            brushTypeGrid.Children.Add(SolidBrushPanel);

            GradientBrushPanel.Visibility = Visibility.Collapsed;
            brushTypeGrid.Children.Add(GradientBrushPanel);
            brushTypeGrid.Children.Add(ImageBrushPanel);
            // All three panels go into column 1 and overlap there; visibility decides which one
            // shows.
            Grid.SetColumn(SolidBrushPanel, 1); Grid.SetColumn(GradientBrushPanel, 1); Grid.SetColumn(ImageBrushPanel, 1);

            Children.Add(brushTypeGrid);

            Grid.SetRow(brushTypeGrid, 1);

            // The colour picker calls back into SolidColorSelected when a colour is chosen.
            SolidBrushColor.SelectedEvent = new Action<DTOColorSelector>(SolidColorSelected);
            // Checked before the handlers are attached, so BType_Checked does not run during
            // construction.
            BType0.IsChecked = true;

            BType0.Checked += BType_Checked;
            BType1.Checked += BType_Checked;
            BType2.Checked += BType_Checked;
            BType3.Checked += BType_Checked;

            PlusB.Click += CM_AddColor_Click;
            MinusB.Click += CM_RemColor_Click;
        }

        /// <summary>
        /// Moves the radial centre down by 0.1. The centre changes even when the guard below then
        /// makes the preview white.
        /// </summary>
        private void CM_MBottom_Click(object sender, RoutedEventArgs e)
        {
            // Stops at the bottom edge. Rounding keeps the steps exact, for example 0.5 → 0.6 → …
            // → 1.0, so the value reaches 1 and does not overshoot.
            if (CenterY >= 1)
                return;

            CenterY = Math.Round(CenterY + 0.1, 1);
            // Falls back to white when there are no colours, the stop count is empty, or the stop
            // count is below 1.
            if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
            {
                Preview.Fill = new SolidColorBrush(Colors.White);
                return;
            }
            // Colours are collected in list order, which is the order the stops are built from.
            Color[] colors = new Color[GradientBrushColors.Items.Count];
            for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

            // The arrow buttons are visible only in radial mode, so BType1 is normally unchecked
            // here and kind 2 is passed.
            Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), new Point(CenterX, CenterY)).brush;
        }

        /// <summary>
        /// Moves the radial centre right by 0.1, stopping at 1, and then rebuilds the preview the
        /// same way as CM_MBottom_Click.
        /// </summary>
        private void CM_MRight_Click(object sender, RoutedEventArgs e)
        {
            if (CenterX >= 1)
                return;

            CenterX = Math.Round(CenterX + 0.1, 1);
            if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
            {
                Preview.Fill = new SolidColorBrush(Colors.White);
                return;
            }
            Color[] colors = new Color[GradientBrushColors.Items.Count];
            for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

            Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), new Point(CenterX, CenterY)).brush;
        }

        /// <summary>
        /// Moves the radial centre left by 0.1 and stops at 0. For example, 0.5 goes to 0.4 and
        /// then on down to 0.0.
        /// </summary>
        private void CM_MLeft_Click(object sender, RoutedEventArgs e)
        {
            if (CenterX <= 0)
                return;

            CenterX = Math.Round(CenterX - 0.1, 1);
            if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
            {
                Preview.Fill = new SolidColorBrush(Colors.White);
                return;
            }
            Color[] colors = new Color[GradientBrushColors.Items.Count];
            for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

            Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), new Point(CenterX, CenterY)).brush;
        }

        /// <summary>
        /// Moves the radial centre up by 0.1 and stops at 0. Y grows downward, so "up" means a
        /// smaller value.
        /// </summary>
        private void CM_MTop_Click(object sender, RoutedEventArgs e)
        {
            if (CenterY <= 0)
                return;

            CenterY = Math.Round(CenterY - 0.1, 1);
            if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
            {
                Preview.Fill = new SolidColorBrush(Colors.White);
                return;
            }
            Color[] colors = new Color[GradientBrushColors.Items.Count];
            for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

            Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), new Point(CenterX, CenterY)).brush;
        }
        /// <summary>
        /// Очистка панелей
        /// </summary>
        public void Clear()
        {
            SolidBrushColor.color.Fill = new SolidColorBrush(Colors.White);
            GradientBrushColors.Items.Clear();
            Stop_Count.Text = "2";
            X = 0;
            Y = 0;
            // The path is cleared before the opacity is reset. If resetting the opacity raises
            // ValueChanged, that handler then sees an empty path and only sets white.
            ImageFile.Text = "";
            IBOpacity.Value = 1;
            Preview.Fill = new SolidColorBrush(Colors.White);
        }

        /// <summary>
        /// Rebuilds the image brush with the new opacity. Unlike the stretch and alignment
        /// handlers, it does not call ShowStatus.
        /// </summary>
        private void IBOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ImageFile.Text.Trim() == "")
            {
                Preview.Fill = new SolidColorBrush(Colors.White);
                return;
            }
            // Kind 3 passes no colours and no stop count. The brush comes from the path, stretch
            // index, alignment index and opacity.
            Preview.Fill = DTOBrushes.GetBrush(3, null, 0, new Point(0, 0), ImageFile.Text.Trim(), IBStretch.SelectedIndex, IBAlign.SelectedIndex, IBOpacity.Value).brush;
        }

        /// <summary>
        /// Rebuilds the image preview with the new alignment index, then refreshes the panel
        /// visibility.
        /// </summary>
        private void IBAlign_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ImageFile.Text.Trim() == "")
                Preview.Fill = new SolidColorBrush(Colors.White);
            else
                Preview.Fill = DTOBrushes.GetBrush(3, null, 0, new Point(0, 0), ImageFile.Text.Trim(), IBStretch.SelectedIndex, IBAlign.SelectedIndex, IBOpacity.Value).brush;
            ShowStatus();
        }

        /// <summary>
        /// Rebuilds the image preview with the new stretch index, then refreshes the panel
        /// visibility.
        /// </summary>
        private void IBStretch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ImageFile.Text.Trim() == "")
                Preview.Fill = new SolidColorBrush(Colors.White);
            else
                Preview.Fill = DTOBrushes.GetBrush(3, null, 0, new Point(0, 0), ImageFile.Text.Trim(), IBStretch.SelectedIndex, IBAlign.SelectedIndex, IBOpacity.Value).brush;
            ShowStatus();
        }

        /// <summary>
        /// Выбор файла
        /// </summary>
        private void CM_IFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog childDialog = new OpenFileDialog();

            // The first filter, selected by FilterIndex 1, lists the image extensions; the second
            // allows any file.
            childDialog.Filter = "Image Files (.jpg, .jpe, .jpeg, .png)|*.jpg; *.jpe; *.jpeg; *.png|All Files (*.*)|*.*"; //файлы фильтр
            childDialog.FilterIndex = 1; //индекс фильтра файла
            if (LastImagePath.Trim() != "")
                childDialog.InitialDirectory = LastImagePath;

            childDialog.Multiselect = false; //можно ли выбрать несколько файлов
            // ShowDialog returns a nullable bool, so only an explicit true, meaning OK, goes on;
            // cancel leaves the path and preview unchanged.
            if (childDialog.ShowDialog() == true)//попробывать открыть файл
            {
                ImageFile.Text = childDialog.FileName;
                LastImagePath = System.IO.Path.GetDirectoryName(childDialog.FileName);
                // This is the only GetBrush call that passes a final true argument. It is made
                // whatever radio is checked.
                Preview.Fill = DTOBrushes.GetBrush(3, null, 0, new Point(0, 0), ImageFile.Text.Trim(), IBStretch.SelectedIndex, IBAlign.SelectedIndex, IBOpacity.Value, true).brush;
            }
        }

        /// <summary>
        /// Walks the linear start point around the edge of the unit square in the other direction
        /// from CM_RtR_Click. From (0,0) it goes down the left edge, along the bottom, up the right
        /// edge and back along the top, where (1,0) becomes (0.9,0).
        /// </summary>
        private void CM_RtL_Click(object sender, RoutedEventArgs e)
        {
            // The branches test for exact 0 and 1, which only works because every step is rounded
            // to one decimal. A point that is not on the edge, such as (0.3,0.4) loaded by
            // SetBrush, matches no branch and does not move.
            if (Y == 0 && X > 0)
                X = Math.Round(X - 0.1, 1);
            else if (Y > 0 && X == 1)
                Y = Math.Round(Y - 0.1, 1);
            else if (Y == 1 && X < 1)
                X = Math.Round(X + 0.1, 1);
            else if (Y < 1 && X == 0)
                Y = Math.Round(Y + 0.1, 1);

            if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
            {
                Preview.Fill = new SolidColorBrush(Colors.White);
                return;
            }
            Color[] colors = new Color[GradientBrushColors.Items.Count];
            for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

            // Uses (X,Y), not the radial centre, because the rotate buttons are shown only in
            // linear mode.
            Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), new Point(X, Y)).brush;
        }

        /// <summary>
        /// Walks the start point the other way around the square. From (0,0) it goes right along
        /// the top, down the right edge, left along the bottom and up the left edge; for example,
        /// (1,0) becomes (1,0.1).
        /// </summary>
        private void CM_RtR_Click(object sender, RoutedEventArgs e)
        {
            if (Y == 0 && X < 1)
                X = Math.Round(X + 0.1, 1);
            else if (X == 1 && Y < 1)
                Y = Math.Round(Y + 0.1, 1);
            else if (Y == 1 && X > 0)
                X = Math.Round(X - 0.1, 1);
            else if (X == 0 && Y > 0)
                Y = Math.Round(Y - 0.1, 1);

            if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
            {
                Preview.Fill = new SolidColorBrush(Colors.White);
                return;
            }
            Color[] colors = new Color[GradientBrushColors.Items.Count];
            for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

            Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), new Point(X, Y)).brush;
        }

        /// <summary>
        /// Removes the selected colour and rebuilds the preview. The stop count is not lowered, so
        /// it can exceed the number of colours left.
        /// </summary>
        private void CM_RemColor_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no item is selected or the selection is not a colour selector.
            if (GradientBrushColors.SelectedItem == null || (GradientBrushColors.SelectedItem is DTOColorSelector) == false)
                return;

            GradientBrushColors.Items.Remove(GradientBrushColors.SelectedItem);
            if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
            {
                Preview.Fill = new SolidColorBrush(Colors.White);
                return;
            }
            Color[] colors = new Color[GradientBrushColors.Items.Count];
            for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

            Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), BType1.IsChecked == true ? new Point(X, Y) : new Point(CenterX, CenterY)).brush;
        }

        /// <summary>
        /// Rebuilds only when the trimmed text differs from Stop_Count.LastValue, so leaving the
        /// box without a change costs nothing.
        /// </summary>
        private void Stop_Count_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Stop_Count.LastValue != Stop_Count.Text.Trim())
            {
                if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
                {
                    Preview.Fill = new SolidColorBrush(Colors.White);
                    return;
                }

                Color[] colors = new Color[GradientBrushColors.Items.Count];
                for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                    colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

                Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), BType1.IsChecked == true ? new Point(X, Y) : new Point(CenterX, CenterY)).brush;
            }
        }

        /// <summary>
        /// Opens the colour chooser starting at white. A null result adds nothing.
        /// </summary>
        private void CM_AddColor_Click(object sender, RoutedEventArgs e)
        {
            Brush brush = DTOBrushes.SelectColor(Colors.White);
            if (brush != null)
                AddGradientColor(brush);
        }

        /// <summary>
        /// Appends a colour and rebuilds the preview. The brush must be a SolidColorBrush, or the
        /// colour loop below fails on the 'as' cast.
        /// </summary>
        public void AddGradientColor(Brush color)
        {
            DTOColorSelector colsl = new DTOColorSelector();
            colsl.color.Fill = color;
            colsl.SelectedEvent = new Action<DTOColorSelector>(ColorChanged);
            GradientBrushColors.Items.Add(colsl);
            // TryParse overwrites the initial value with 0 when the text is not a number, so empty
            // text counts as 0.
            int n_count = GradientBrushColors.Items.Count;
            int.TryParse(Stop_Count.Text, out n_count);

            // Raises the stop count to at least the number of colours. For example, with "2" and a
            // third colour added, 2 < 3 sets "3"; with "5" the text stays "5".
            if (n_count < GradientBrushColors.Items.Count)
                Stop_Count.Text = GradientBrushColors.Items.Count.ToString();

            if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
            {
                Preview.Fill = new SolidColorBrush(Colors.White);
                return;
            }
            Color[] colors = new Color[GradientBrushColors.Items.Count];
            for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

            Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), BType1.IsChecked == true ? new Point(X, Y) : new Point(CenterX, CenterY)).brush;
        }

        /// <summary>
        /// Called by any list item's SelectedEvent. The selector argument is ignored, and the
        /// preview is rebuilt from every item.
        /// </summary>
        private void ColorChanged(DTOColorSelector selector)
        {
            if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
            {
                Preview.Fill = new SolidColorBrush(Colors.White);
                return;
            }
            Color[] colors = new Color[GradientBrushColors.Items.Count];
            for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

            Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), BType1.IsChecked == true ? new Point(X, Y) : new Point(CenterX, CenterY)).brush;
        }

        /// <summary>
        /// Runs for the button that became checked. The panels are switched first, then the preview
        /// is rebuilt for the new kind.
        /// </summary>
        private void BType_Checked(object sender, RoutedEventArgs e)
        {
            ShowStatus();
            if (BType0.IsChecked == true)
            {
                // Copies only the Color into a new brush rather than sharing the picker's brush
                // object.
                Preview.Fill = new SolidColorBrush((SolidBrushColor.color.Fill as SolidColorBrush).Color);
                return;
            }
            else if (BType1.IsChecked == true || BType2.IsChecked == true)
            {

                if (GradientBrushColors.Items.Count == 0 || Stop_Count.Text.Trim() == "" || int.Parse(Stop_Count.Text) < 1)
                {
                    Preview.Fill = new SolidColorBrush(Colors.White);
                    return;
                }
                Color[] colors = new Color[GradientBrushColors.Items.Count];
                for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                    colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;

                // Linear mode uses the start point (X,Y); radial mode uses the centre
                // (CenterX,CenterY).
                Preview.Fill = DTOBrushes.GetBrush(BType1.IsChecked == true ? 1 : 2, colors, int.Parse(Stop_Count.Text), BType1.IsChecked == true ? new Point(X, Y) : new Point(CenterX, CenterY)).brush;
            }
            else
            {
                // Image mode shows white until a file path is present.
                if (ImageFile.Text.Trim() == "")
                    Preview.Fill = new SolidColorBrush(Colors.White);
                else
                    Preview.Fill = DTOBrushes.GetBrush(3, null, 0, new Point(0, 0), ImageFile.Text.Trim(), IBStretch.SelectedIndex, IBAlign.SelectedIndex, IBOpacity.Value).brush;
            }
        }
        /// <summary>
        /// Выбран цвет Solid
        /// </summary>
        public void SolidColorSelected(DTOColorSelector selector)
        {
            Preview.Fill = new SolidColorBrush((SolidBrushColor.color.Fill as SolidColorBrush).Color);
        }

        /// <summary>
        /// Shows the settings panel that matches the checked radio. In gradient mode it also picks
        /// between the rotate buttons (linear) and the arrow buttons (radial).
        /// </summary>
        private void ShowStatus()
        {
            if (BType0.IsChecked == true)
            {
                SolidBrushPanel.Visibility = Visibility.Visible;
                GradientBrushPanel.Visibility = Visibility.Collapsed;
                ImageBrushPanel.Visibility = Visibility.Collapsed;
            }
            else if (BType1.IsChecked == true || BType2.IsChecked == true)
            {
                SolidBrushPanel.Visibility = Visibility.Collapsed;
                GradientBrushPanel.Visibility = Visibility.Visible;
                ImageBrushPanel.Visibility = Visibility.Collapsed;

                if (BType1.IsChecked == true)
                {
                    gbrt.Visibility = Visibility.Visible;

                    CM_MTop.Visibility = Visibility.Collapsed;
                    SP_RdGB_LR.Visibility = Visibility.Collapsed;
                    CM_MBottom.Visibility = Visibility.Collapsed;
                }
                else
                {
                    gbrt.Visibility = Visibility.Collapsed;

                    CM_MTop.Visibility = Visibility.Visible;
                    SP_RdGB_LR.Visibility = Visibility.Visible;
                    CM_MBottom.Visibility = Visibility.Visible;
                }
            }
            else if (BType3.IsChecked == true)
            {
                SolidBrushPanel.Visibility = Visibility.Collapsed;
                GradientBrushPanel.Visibility = Visibility.Collapsed;
                ImageBrushPanel.Visibility = Visibility.Visible;
            }
            else
            {
                SolidBrushPanel.Visibility = Visibility.Collapsed;
                GradientBrushPanel.Visibility = Visibility.Collapsed;
                ImageBrushPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when the list has no colours.
        /// </summary>
        public Color[] GetColors()
        {
            if (GradientBrushColors.Items.Count < 1)
                return null;
            Color[] colors = new Color[GradientBrushColors.Items.Count];
            for (int i = 0; i < GradientBrushColors.Items.Count; i++)
                colors[i] = (((GradientBrushColors.Items[i] as DTOColorSelector).color.Fill) as SolidColorBrush).Color;
            return colors;
        }

        public DTOBrush GetBrush()
        {
            // The image path is included only in image mode. AssemblyPath text is passed in every
            // mode, even when its box is not in the layout.
            return new DTOBrush(Preview.Fill, BType3.IsChecked == true ? ImageFile.Text.Trim() : null, AssemblyPath.Text);
        }

        /// <summary>
        /// Loads a brush into the controls. Checking radios and changing combo and slider values
        /// below fires their handlers, which rebuild the preview along the way.
        /// </summary>
        public void SetBrush(DTOBrush brush)
        {
            // The path is set before BType3 is checked, so the handlers fired below already see
            // the new file.
            ImageFile.Text = (brush.ifile == null ? "" : brush.ifile);
            AssemblyPath.Text = (brush.iasmpath == null ? "" : brush.iasmpath);

            // Unchecking does not raise Checked, but checking one button below does, even if it
            // was checked before this call.
            BType0.IsChecked = false; BType1.IsChecked = false; BType2.IsChecked = false; BType3.IsChecked = false;

            // Resets the gradient state so values from a previous brush do not leak; the gradient
            // branch overwrites them below.
            GradientBrushColors.Items.Clear(); X = 0; Y = 0;
            CenterX = 0.5;
            CenterY = 0.5;

            // A brush of any type not tested here checks no radio, so ShowStatus at the end hides
            // every panel.
            if (brush.brush is SolidColorBrush)
            {
                BType0.IsChecked = true;
                SolidBrushColor.color.Fill = brush.brush;
            }
            else if (brush.brush is LinearGradientBrush || brush.brush is RadialGradientBrush)
            {
                if (brush.brush is LinearGradientBrush)
                    BType1.IsChecked = true;
                else
                    BType2.IsChecked = true;

                // One list entry per gradient stop, keeping only its colour; stop offsets are not
                // kept.
                foreach (GradientStop gs in (brush.brush as GradientBrush).GradientStops)
                {
                    DTOColorSelector colsl = new DTOColorSelector();
                    colsl.color.Fill = new SolidColorBrush(gs.Color);
                    colsl.SelectedEvent = new Action<DTOColorSelector>(ColorChanged);
                    GradientBrushColors.Items.Add(colsl);
                }
                Stop_Count.Text = (brush.brush as GradientBrush).GradientStops.Count.ToString();

                if (brush.brush is LinearGradientBrush)
                {
                    // Only the StartPoint is copied. The rotate buttons move it only if it lies on
                    // the edge of the unit square.
                    X = (brush.brush as LinearGradientBrush).StartPoint.X;
                    Y = (brush.brush as LinearGradientBrush).StartPoint.Y;
                }
                else
                {
                    CenterX = (brush.brush as RadialGradientBrush).Center.X;
                    CenterY = (brush.brush as RadialGradientBrush).Center.Y;
                }
            }
            else if (brush.brush is ImageBrush)
            {
                BType3.IsChecked = true;

                // The reverse of the IBStretch item order; any other stretch value maps to index
                // 0.
                if ((brush.brush as ImageBrush).Stretch == Stretch.Uniform) IBStretch.SelectedIndex = 1;
                else if ((brush.brush as ImageBrush).Stretch == Stretch.UniformToFill) IBStretch.SelectedIndex = 2;
                else if ((brush.brush as ImageBrush).Stretch == Stretch.Fill) IBStretch.SelectedIndex = 3;
                else IBStretch.SelectedIndex = 0;

                // These nine independent checks cover every AlignmentX/AlignmentY pair exactly
                // once, so IBAlign always receives exactly one index.
                if ((brush.brush as ImageBrush).AlignmentX == AlignmentX.Left && (brush.brush as ImageBrush).AlignmentY == AlignmentY.Top)
                    IBAlign.SelectedIndex = 1;

                if ((brush.brush as ImageBrush).AlignmentX == AlignmentX.Center && (brush.brush as ImageBrush).AlignmentY == AlignmentY.Top)
                    IBAlign.SelectedIndex = 2;

                if ((brush.brush as ImageBrush).AlignmentX == AlignmentX.Right && (brush.brush as ImageBrush).AlignmentY == AlignmentY.Top)
                    IBAlign.SelectedIndex = 3;

                if ((brush.brush as ImageBrush).AlignmentX == AlignmentX.Right && (brush.brush as ImageBrush).AlignmentY == AlignmentY.Center)
                    IBAlign.SelectedIndex = 4;

                if ((brush.brush as ImageBrush).AlignmentX == AlignmentX.Right && (brush.brush as ImageBrush).AlignmentY == AlignmentY.Bottom)
                    IBAlign.SelectedIndex = 5;

                if ((brush.brush as ImageBrush).AlignmentX == AlignmentX.Center && (brush.brush as ImageBrush).AlignmentY == AlignmentY.Bottom)
                    IBAlign.SelectedIndex = 6;

                if ((brush.brush as ImageBrush).AlignmentX == AlignmentX.Left && (brush.brush as ImageBrush).AlignmentY == AlignmentY.Bottom)
                    IBAlign.SelectedIndex = 7;

                if ((brush.brush as ImageBrush).AlignmentX == AlignmentX.Left && (brush.brush as ImageBrush).AlignmentY == AlignmentY.Center)
                    IBAlign.SelectedIndex = 8;

                if ((brush.brush as ImageBrush).AlignmentX == AlignmentX.Center && (brush.brush as ImageBrush).AlignmentY == AlignmentY.Center)
                    IBAlign.SelectedIndex = 0;

                // The slider spans 0..1, the same range as Opacity.
                IBOpacity.Value = (brush.brush as ImageBrush).Opacity;
            }

            // Assigned last on purpose: it replaces the intermediate previews built by the
            // handlers fired above. For example, checking BType1 happens while the colour list is
            // still empty, which set the preview to white.
            Preview.Fill = brush.brush;
            ShowStatus();
        }
    }
}
