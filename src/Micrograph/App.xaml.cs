using System.Windows;

namespace Micrograph
{
  public partial class App : Application
  {
  }
}
