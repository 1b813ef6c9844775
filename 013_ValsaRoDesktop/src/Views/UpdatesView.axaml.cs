namespace ValsaRo.Desktop.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public class UpdatesView : UserControl
{
	public UpdatesView()
	{
		InitializeComponent(true);
	}

	/// <summary>
	/// Loads the paired UpdatesView.axaml markup only when loadXaml is true.
	/// </summary>
	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
