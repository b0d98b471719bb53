using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Metadata;
using CytaVex.Apps.MVVM.Extensions;

namespace CytaVex.Apps.MVVM.Controls;

public partial class PaginationFooter : UserControl
{
    public PaginationFooter()
    {
        this.InitializeComponent();
    }
}
