using Avalonia.Controls;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using LanteTra.ViewModels;

#nullable disable

namespace LanteTra.Views
{
    public partial class IpTesterFirmwareView : ViewBase<IpTesterFirmwareViewModel>
    {
    }
}
