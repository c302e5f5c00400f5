/*
 * Code-behind for the licence entry window that copies each key password box into its text box and
 * lets a whole key be pasted into any key box. Password changes are ignored until the window's
 * first activation, which is also when the paste bindings are attached. A pasted key fills all
 * five boxes at once and moves focus to the licensee name.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.Forms.DataFormats;

namespace Seldanix.GISquirrel
{
  /// <summary>
  /// Interaction logic for RegistrationWindow.xaml
  /// </summary>
  [System.Runtime.InteropServices.ComVisible( false )]
  public partial class RegistrationWindow : GISquirrelWindow
  {
    /// <summary>
    /// Stays true until OnActivated, so password events raised while the window is being built do
    /// not overwrite the text boxes.
    /// </summary>
    private bool _initializing = true;

    #region Life and Death

    public RegistrationWindow()
    {
      InitializeComponent();
    }

    protected override void OnActivated( EventArgs e )
    {
      base.OnActivated( e );
      var viewModel = (RegistrationViewModel)this.DataContext;

      // to handle paste from the clipboard
      var commandBindings = new CommandBinding( ApplicationCommands.Paste, OnPaste, OnCanExecutePaste );
      // One shared binding is added to each key box, so a paste on any of them goes to OnPaste and
      // not to the box's own paste.
      TextBoxLicenceKey1.CommandBindings.Add( commandBindings );
      TextBoxLicenceKey2.CommandBindings.Add( commandBindings );
      TextBoxLicenceKey3.CommandBindings.Add( commandBindings );
      TextBoxLicenceKey4.CommandBindings.Add( commandBindings );
      TextBoxLicenceKey5.CommandBindings.Add( commandBindings );

      _initializing = false;
    }

    #endregion

    #region Event Handlers

    private void PasswordBoxLicenceKey_PasswordChanged( object sender, RoutedEventArgs e )
    {
      if( _initializing )
        return;

      var passwordBox = sender as PasswordBox;
      if( passwordBox == null )
        return;

      // Matches by control name; a password box with any other name is ignored.
      switch( passwordBox.Name )
      {
        case "PasswordBoxLicenceKey1":
          TextBoxLicenceKey1.Text = passwordBox.Password;
          break;
        case "PasswordBoxLicenceKey2":
          TextBoxLicenceKey2.Text = passwordBox.Password;
          break;
        case "PasswordBoxLicenceKey3":
          TextBoxLicenceKey3.Text = passwordBox.Password;
          break;
        case "PasswordBoxLicenceKey4":
          TextBoxLicenceKey4.Text = passwordBox.Password;
          break;
        case "PasswordBoxLicenceKey5":
          TextBoxLicenceKey5.Text = passwordBox.Password;
          break;
      }
    }

    private void OnPaste( object sender, ExecutedRoutedEventArgs e )
    {
      IDataObject dataObject = Clipboard.GetDataObject();
      if( dataObject == null )
        return;

      object text = dataObject.GetData( DataFormats.Text, true );
      if( text == null )
        return;

      // Only leading and trailing whitespace is removed. A 25-character result is cut into five
      // 5-character parts; otherwise the text is split on runs of whitespace, so "AAAAA BBBBB
      // CCCCC DDDDD EEEEE" works but a key joined by dashes yields a single part.
      string licenceKeys = Regex.Replace( text.ToString(), @"(\A\s+|\s+\z)", "" );
      string[] keys = null;
      if( licenceKeys.Length == 25 )
      {
        keys = new string[ 5 ];
        for( int i = 0; i <= 4; i++ )
        {
          keys[ i ] = licenceKeys.Substring( i * 5, 5 );
        }
      }
      else
      {
        keys = Regex.Split( licenceKeys, @"\s+" );
      }

      // Text that does not give exactly five parts is dropped, and the boxes stay unchanged.
      if( keys.Length == 5 )
      {
        TextBoxLicenceKey1.Text = keys[ 0 ];
        TextBoxLicenceKey2.Text = keys[ 1 ];
        TextBoxLicenceKey3.Text = keys[ 2 ];
        TextBoxLicenceKey4.Text = keys[ 3 ];
        TextBoxLicenceKey5.Text = keys[ 4 ];
        TextBoxLicenseeName.Focus();
      }
    }

    private void OnCanExecutePaste( object target, CanExecuteRoutedEventArgs args )
    {
      TextBox textBoxTarget = target as TextBox;
      // Paste is allowed only onto an enabled target.
      args.CanExecute = false;
      if( textBoxTarget != null )
      {
        args.CanExecute = textBoxTarget.IsEnabled;
      }
      else
      {
        PasswordBox passwordBoxTarget = target as PasswordBox;
        args.CanExecute = passwordBoxTarget.IsEnabled;
      }
    }

    #endregion
  }
}
