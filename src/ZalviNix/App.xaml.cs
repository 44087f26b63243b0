using System.Windows;

namespace ZalviNix {
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
  }

}
