/*
 * Code-behind for the database type selection window that only loads its XAML; HelpProvider gives
 * it no automatic help URL.
 */
using System.Windows;
using System.Windows.Controls;

namespace Seldanix.GISquirrel
{
  /// <summary>
  /// Interaction logic for SelectDatabaseTypeWindow.xaml
  /// </summary>
  [System.Runtime.InteropServices.ComVisible( false )]
  public partial class SelectDatabaseTypeWindow : GISquirrelWindow
  {
    public SelectDatabaseTypeWindow()
    {
      InitializeComponent();
    }
  }
}
