using System;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    internal class SelectDatabaseTypeViewModel : ViewModelBase
    {
        internal delegate void CloseWindowEventHandler(DatabaseType dbType);
        internal event CloseWindowEventHandler CloseWindow;

        public SelectDatabaseTypeViewModel()
        {
            throw new NotImplementedException();
        }
    }
}
