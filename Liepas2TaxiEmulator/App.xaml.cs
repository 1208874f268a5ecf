using System.Windows;

namespace Liepas2TaxiEmulator;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
