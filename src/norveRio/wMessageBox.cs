namespace norveRio {
	using System.Windows;
	using System.Windows.Controls;

	// MessageBox.Show with an owner that may be a control; prompt adds an input box to the question.
	public class wMessageBox : Window {
		public MessageBoxResult result;
		public TextBox inputTextBox;

		public static MessageBoxResult show(DependencyObject owner, string text, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None) {
			// Window.GetWindow finds the window that holds any element, so owner can be a control.
			// With a null owner or no such window, the box opens unowned.
			var window = owner != null ? Window.GetWindow(owner) : null;
			return window != null ? MessageBox.Show(window, text, caption, button, icon, defaultResult) : MessageBox.Show(text, caption, button, icon, defaultResult);
		}

		public static wMessageBox prompt(DependencyObject owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, bool showInput, string inputLabel) {
			// result starts at defaultResult, so closing with the title bar's button returns
			// defaultResult.
			var box = new wMessageBox {
				Title = caption,
				Owner = owner != null ? Window.GetWindow(owner) : null,
				SizeToContent = SizeToContent.WidthAndHeight,
				ResizeMode = ResizeMode.NoResize,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				result = defaultResult,
				inputTextBox = new TextBox {MinWidth = 300, Margin = new Thickness(0, 4, 0, 8)},
			};
			var panel = new StackPanel {Margin = new Thickness(12)};
			panel.Children.Add(new TextBlock {Text = text, Margin = new Thickness(0, 0, 0, 8)});
			if (showInput) {
				panel.Children.Add(new TextBlock {Text = inputLabel});
				panel.Children.Add(box.inputTextBox);
			}
			var buttons = new StackPanel {Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right};
			void addButton(string title, MessageBoxResult buttonResult) {
				// The button for defaultResult answers Enter. With None or a result that has no
				// button, none does.
				var b = new Button {Content = title, MinWidth = 75, Margin = new Thickness(4, 0, 0, 0), IsDefault = buttonResult == defaultResult};
				b.Click += delegate {
					box.result = buttonResult;
					box.Close();
				};
				buttons.Children.Add(b);
			}
			// OK shows for OK and OKCancel. Cancel follows as the last button for OKCancel and
			// YesNoCancel.
			if (button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel) {
				addButton("예", MessageBoxResult.Yes);
				addButton("아니요", MessageBoxResult.No);
			} else {
				addButton("확인", MessageBoxResult.OK);
			}
			if (button == MessageBoxButton.OKCancel || button == MessageBoxButton.YesNoCancel) {
				addButton("취소", MessageBoxResult.Cancel);
			}
			panel.Children.Add(buttons);
			box.Content = panel;
			// Blocks until the box closes. The caller reads result and inputTextBox.Text from the
			// returned box.
			box.ShowDialog();
			return box;
		}
	}
}
