/*
 * Code-behind for an Avalonia user control whose constructor loads its XAML-defined layout.
 */
namespace ValsaRo.Desktop.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class UpdatesView : UserControl
{
	public UpdatesView()
	{
		// Must run first, before anything touches the control's markup-defined children.
		InitializeComponent();
	}
}
