using System.Windows;

namespace mpa
{
    public partial class App : Application
    {
    }
}
