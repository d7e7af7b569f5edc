/*
 * Picks a WPF data template for each connection item: an SSHConnectionSettings object gets the SSH
 * template, and any other item gets null.
 */
using System.Windows;
using System.Windows.Controls;
using VisualTTY;

namespace SmarTTY.GUI
{
	public class ConnectionTemplateSelector : DataTemplateSelector
	{
		public DataTemplate SSH { get; set; }
		public DataTemplate Serial { get; set; }
		public DataTemplate Telnet { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item is SSHConnectionSettings)
				return SSH;
			return null;
		}
	}


}
