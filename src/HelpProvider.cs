/*
 * Supplies F1 help to WPF elements through attached HelpUrl and Keyword properties and a
 * class-level Help command binding on FrameworkElement, set up in the static constructor. On Help,
 * it walks up the visual tree from the source element to find a keyword and a URL. A URL comes
 * from the HelpUrl property or from a map, built on first use, of window types to URLs derived
 * from their names. The URL is opened with Process.Start, with "#keyword" appended when a keyword
 * is found. Help is enabled only while a URL resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Media;

namespace Seldanix.GISquirrel
{
  [System.Runtime.InteropServices.ComVisible( false )]
  public static class HelpProvider
  {
    private static readonly string HelpUrlBase;
    private static Regex _upperCaseRegex;
    private static readonly List<Type> _excludeHelpWindowTypes;
    private static Dictionary<Type, string> _helpUrls;

    internal static Dictionary<Type, string> HelpUrls
    {
      get
      {
        if( _helpUrls == null )
        {
          _helpUrls = new Dictionary<Type, string>();
          // Only types whose direct base class is GISquirrelWindow are mapped, minus the excluded
          // windows; deeper subclasses get no entry.
          foreach( var windowType in Assembly.GetExecutingAssembly().GetTypes().Where( t => t.BaseType == typeof( GISquirrelWindow ) ).Except( _excludeHelpWindowTypes ) )
          {
            // E.g. FeatureClassAdminWindow becomes FeatureClassAdmin, then Feature-Class-Admin,
            // then HelpUrlBase + "/feature-class-admin".
            _helpUrls.Add( windowType, string.Format( "{0}/{1}", HelpUrlBase, _upperCaseRegex.Replace( windowType.Name.Replace( "Window", string.Empty ), @"-${up}" ).ToLower() ) );
          }
        }

        return _helpUrls;
      }
    }

    static HelpProvider()
    {
      // Trimming the trailing slash keeps exactly one slash between base and page name.
      HelpUrlBase = Seldanix.GISquirrel.Properties.Resources.HelpBaseUrl.TrimEnd( '/' );
      // \B skips an uppercase letter at the start of the name, so no leading dash is inserted.
      _upperCaseRegex = new Regex( @"\B(?<up>[A-Z])", RegexOptions.Compiled );
      _excludeHelpWindowTypes = new List<Type>
                                  {
                                    typeof( AboutWindow ),
                                    typeof( HelpWindow ),
                                    typeof( MessageWindow ),
                                    typeof( SelectDatabaseTypeWindow ),
                                    typeof( ImportWindow ),
                                    typeof( FeatureClassReportWindow )
                                  };

      HelpUrlProperty = DependencyProperty.RegisterAttached(
        "HelpUrl",
        typeof( string ),
        typeof( HelpProvider ) );

      KeywordProperty = DependencyProperty.RegisterAttached(
        "Keyword",
        typeof( string ),
        typeof( HelpProvider ) );

      // Registering on FrameworkElement makes every such element handle ApplicationCommands.Help
      // through Executed and CanExecute.
      CommandManager.RegisterClassCommandBinding(
        typeof( FrameworkElement ),
        new CommandBinding(
          ApplicationCommands.Help,
          Executed,
          CanExecute ) );
    }

    public static readonly DependencyProperty HelpUrlProperty;
    public static readonly DependencyProperty KeywordProperty;

    public static string GetHelpUrl( DependencyObject d )
    {
      return (string)d.GetValue( HelpUrlProperty );
    }

    public static void SetHelpUrl( DependencyObject d, string value )
    {
      d.SetValue( HelpUrlProperty, value );
    }

    public static string GetKeyword( DependencyObject d )
    {
      return (string)d.GetValue( KeywordProperty );
    }

    public static void SetKeyword( DependencyObject d, string value )
    {
      d.SetValue( KeywordProperty, value );
    }

    internal static void Executed( object sender, ExecutedRoutedEventArgs args )
    {
      // With no event args, the sender itself is the starting element.
      DependencyObject source = args == null ? sender as DependencyObject : args.OriginalSource as DependencyObject;

      if( source != null )
      {
        string keyword = HelpProvider.FindKeyWord( source );

        if( string.IsNullOrEmpty( keyword ) )
        {
          // Without a keyword, the resolved URL is opened as is.
          Process.Start( HelpProvider.FindHelpUrl( source ) );
        }
        else
        {
          // open in form, e.g.: 
          // https://help.example/help/#help_topic_on_something_specific 
          Process.Start( String.Format( "{0}#{1}", HelpProvider.FindHelpUrl( source ), keyword ) );
        }
      }
    }

    /// <summary>
    /// CanExecute stays false unless a help URL resolves from the sender or an ancestor.
    /// </summary>
    private static void CanExecute( object sender, CanExecuteRoutedEventArgs args )
    {
      FrameworkElement element = sender as FrameworkElement;

      if( element != null )
      {
        string helpUrl = HelpProvider.FindHelpUrl( element );

        if( !string.IsNullOrEmpty( helpUrl ) )
        {
          args.CanExecute = true;
        }
      }
    }

    private static string FindKeyWord( DependencyObject sender )
    {
      if( sender != null )
      {
        string keyword = HelpProvider.GetKeyword( sender );
        if( !string.IsNullOrEmpty( keyword ) )
        {
          return keyword;
        }
        else
        {
          // Ancestors are searched until a keyword is found; null is returned past the tree root.
          return HelpProvider.FindKeyWord( VisualTreeHelper.GetParent( sender ) );
        }
      }
      return null;
    }

    private static string FindHelpUrl( DependencyObject sender )
    {
      if( sender != null )
      {
        var url = HelpProvider.GetHelpUrl( sender );
        // An element's own HelpUrl takes precedence over the type map; failing both, the search
        // continues with the visual parent.
        if( !string.IsNullOrEmpty( url ) || HelpUrls.TryGetValue( sender.GetType(), out url ) )
          return url;
        else
        {
          return HelpProvider.FindHelpUrl( VisualTreeHelper.GetParent( sender ) );
        }
      }
      return null;
    }
  }
}
