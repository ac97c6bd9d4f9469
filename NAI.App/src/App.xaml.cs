using System.Windows;

namespace NAI.App;

public partial class App : Application
{
}
