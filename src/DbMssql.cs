using System;

namespace Seldanix.GISquirrel
{
    internal abstract class DbMssql : DbBaseClass
    {
        internal DbMssql(ConnectionFile connectionFile)
        {
            throw new NotImplementedException();
        }
    }
}
