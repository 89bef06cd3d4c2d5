/*
 * Backs the About window, which only loads its XAML-defined content.
 */
using System.Windows;

namespace Micrograph
{
  public partial class About : Window
  {
    /// <summary>Default constructor</summary>
    public About()
    {
      // Builds the controls from the XAML markup; named elements are null before this.
      InitializeComponent();
    }
  }
}
