/*
 * Builds a WPF window stacking a RutBox, a plain TextBox and a status line, and rewrites the
 * status with the RutBox's Value and IsValid on every text change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CustomControls;

namespace RutBoxExample
{
	public static class Program
	{
		/// <summary>
		/// WPF requires the UI thread to be single-threaded apartment.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			var rutBox = new RutBox();
			var otherBox = new TextBox();
			var status = new TextBlock();

			rutBox.TextChanged += (sender, e) =>
			{
				status.Text = String.Format("Value: {0}  IsValid: {1}", rutBox.Value, rutBox.IsValid);
			};

			var panel = new StackPanel { Margin = new Thickness(10) };
			panel.Children.Add(rutBox);
			panel.Children.Add(otherBox);
			panel.Children.Add(status);

			var window = new Window
			{
				Title = "RutBox example",
				Width = 300,
				SizeToContent = SizeToContent.Height,
				Content = panel
			};

			// Run shows the window and blocks until it closes.
			new Application().Run(window);
		}
	}
}
