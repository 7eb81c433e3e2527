/*
 * Two WPF controls live here. TextBoxMasked checks, after each edit, the character just left of
 * the caret against the mask character at the same position, deletes it if it doesn't fit, cuts
 * text to mask length, and uppercases when Format contains '!'. DTOColorSelector shows a swatch
 * and a "..." button that asks DTOBrushes.SelectColor for a new brush, then fires SelectedEvent.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
namespace RalraDor
{
	public class TextBoxMasked : TextBox
	{
		public string Mask = "";
		public string Format = "";
		public string LastValue = "";
		public TextBoxMasked()
		{
			this.TextChanged += TextBoxMasked_TextChanged;
			this.GotFocus += TextBoxMasked_GotFocus;
		}
		void TextBoxMasked_GotFocus(object sender, RoutedEventArgs e)
		{
			LastValue = Text.Trim();
		}

		public void TextBoxMasked_TextChanged(object sender, RoutedEventArgs e)
		{
			// Skips checking when there is no mask or the caret sits at the start, since there is
			// no typed character to test.
			if (Mask.Trim() == "" || SelectionStart < 1 || SelectionStart > Text.Length) return;
			if (Mask.Length < this.SelectionStart)
			{
				this.Text=Text.Substring(0,Mask.Length);
				this.SelectionStart = Mask.Length;
				
				return;
			}
			int caret = SelectionStart;
			// '9' accepts digits and + - ., '#' accepts letters, digits and + - . _ space, 'X'
			// accepts anything, and any other mask character must be typed literally.
			switch (Mask[SelectionStart - 1])
			{
				case '9':
					if (Char.IsDigit(Text[SelectionStart - 1]) || "+-.".IndexOf(Text[SelectionStart - 1]) >= 0) break;
					Text = Text.Remove(SelectionStart - 1, 1);
					SelectionStart = caret - 1;
					return;
				case '#':
					if (Char.IsLetterOrDigit(Text[SelectionStart - 1]) || "+-._ ".IndexOf(Text[SelectionStart - 1]) >= 0) break;
					Text = Text.Remove(SelectionStart - 1, 1);
					SelectionStart = caret - 1;
					return;
				default:
					// Comma and period stand in for each other: typing '.' where the mask has ','
					// forms ".,", which is found in ".,.".
					if (Text[SelectionStart - 1] == Mask[SelectionStart - 1] || ".,.".IndexOf(Text[SelectionStart - 1].ToString() + Mask[SelectionStart - 1].ToString()) >= 0) break;
					Text = Text.Remove(SelectionStart - 1, 1);
					SelectionStart = caret - 1;
					return;
				case 'X':
				break;
			}
			if (Mask.Length < Text.Length)
			{
				this.Text=Text.Substring(0,Mask.Length);
			}
			if (this.Format.IndexOf('!') >= 0)
			{
				Text = Text.ToUpper();
				SelectionStart = caret;
			}
		}

		
	}
	public class DTOColorSelector : StackPanel
	{
		public Action<DTOColorSelector> SelectedEvent;
		public Rectangle color = new Rectangle()
		{
			VerticalAlignment=VerticalAlignment.Stretch,
		};
		public DTOColorSelector() : base()
		{
			
			color.Fill = new SolidColorBrush(Colors.White);
			
			this.Orientation = System.Windows.Controls.Orientation.Horizontal;
			color.Width = 50;
			
			this.Children.Add(color);
			this.Background = new SolidColorBrush(Colors.White);
			var rr = new Button()
			{
				Padding=new Thickness(1),
				Margin=new Thickness(1),
				Content="...",
				Width=15,
				VerticalContentAlignment=System.Windows.VerticalAlignment.Center
			};
			this.Children.Add(rr);
			rr.Click += cm_Click;
		}
		void cm_Click(object sender, RoutedEventArgs e)
		{
			// The cast relies on Fill being a SolidColorBrush, as the constructor sets it; a null
			// result means nothing was chosen.
			var ncolor = DTOBrushes.SelectColor(((SolidColorBrush)color.Fill).Color);
			if (ncolor == null) return;
			color.Fill = ncolor;
			if (this.SelectedEvent != null)
				this.SelectedEvent(this);
		}
	}
}
