using System.Windows;

namespace CaltaDex;

public partial class App : Application
{
}
