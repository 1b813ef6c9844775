#pragma warning disable CS0105
using global::Avalonia;
using global::Avalonia.Automation;
using global::Avalonia.Automation.Peers;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Presenters;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Automation.Peers;
using global::Avalonia.Controls.Chrome;
using global::Avalonia.Controls.Documents;
using global::Avalonia.Controls.Metadata;
using global::Avalonia.Controls.Primitives.PopupPositioning;
using global::Avalonia.Controls.Shapes;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Data.Converters;
using global::Avalonia.Diagnostics;
using global::Avalonia.Input;
using global::Avalonia.Input.TextInput;
using global::Avalonia.Interactivity;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Markup.Xaml.Data;
using global::Avalonia.Markup.Xaml.Styling;
using global::Avalonia.Markup.Xaml.Templates;
using global::Avalonia.Markup.Xaml.XamlIl.CompilerExtensions;
using global::Avalonia.Media;
using global::Avalonia.Media.Imaging;
using global::Avalonia.Media.Transformation;
using global::Avalonia.Media.TextFormatting;
using global::Avalonia.Rendering;
using global::Avalonia.Styling;

namespace ValsaRo.Desktop.Views
{
    public partial class ConnectionsView : global::Avalonia.Controls.UserControl
    {
        public ConnectionsView()
        {
            InitializeComponent(true);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.18.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
#pragma warning restore CS0105
