/*
 * Command bindings for the help window. Ok raises CloseHelpWindowEvent so listeners can close the
 * window, and OnlineHelp opens the support address from the resources. Each command is created on
 * first access and reused after that.
 */
using System.Windows.Input;
using System;
using System.Diagnostics;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class HelpViewModel : ViewModelBase
    {
        private RelayCommand _okCommand;
        private RelayCommand _onlineHelpCommand;
        private RelayCommand _offlineHelpCommand;
        private RelayCommand _technicalSupportCommand;

        #region Close the help window

        /// <summary>
        /// The event handler to close the window
        /// </summary>
        internal event EventHandler CloseHelpWindowEvent;

        #endregion
        #region Button commands

        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new RelayCommand(this.Ok);
                }
                return _okCommand;
            }

        }
        
        private void Ok(object param)
        {
            // Tell the dialog to close
            if (CloseHelpWindowEvent != null) CloseHelpWindowEvent(this, EventArgs.Empty);
        }

        public ICommand OnlineHelpCommand
        {
            get
            {
                if (_onlineHelpCommand == null)
                {
                    _onlineHelpCommand = new RelayCommand(this.OnlineHelp);
                }
                return _onlineHelpCommand;
            }

        }
        
        private void OnlineHelp(object param)
        {
            // Process.Start hands the address to the shell, which opens it with the default
            // handler for its type.
            Process.Start(Properties.Resources.SupportUrl);
      
        }

        #endregion

        public override string WindowTitle {
            // The title is the assembly's title attribute followed by " Help".
            get { return (String.Format("{0} Help", AboutViewModel.GetAssemblyAttribute<System.Reflection.AssemblyTitleAttribute>("Title"))); }
        }

    }
}
