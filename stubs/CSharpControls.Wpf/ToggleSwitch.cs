// Stand-in for CSharpControls.Wpf's ToggleSwitch, a sliding on/off switch. Here it is a plain
// ToggleButton, which already has the IsChecked and Click that the pages use, and it looks like one.
using System.Windows.Controls.Primitives;

namespace CSharpControls.Wpf
{
    public class ToggleSwitch : ToggleButton
    {
    }
}
