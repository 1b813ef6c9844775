using Avalonia.Controls;

namespace ValsaRo.Desktop.Views;

/// <summary>
/// Pestaña "Proyectos": abrir o crear un proyecto, acceso a las conexiones
/// guardadas y lista de proyectos recientes.
/// </summary>
public partial class ProjectsView : UserControl
{
	public ProjectsView()
	{
		// Loads the markup, whose bindings expect a ProjectsViewModel as DataContext.
		InitializeComponent();
	}
}
