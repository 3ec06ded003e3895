using System.Windows;

namespace ConnectAudit.Desktop;

public partial class App : Application
{
}
