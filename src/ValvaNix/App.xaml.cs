using System.Windows;

namespace ValvaNix
{
    public partial class App : Application
    {
    }
}
