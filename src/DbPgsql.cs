using System;

namespace Seldanix.GISquirrel
{
    internal class DbPgsql : DbBaseClass
    {
        internal DbPgsql(ConnectionFile connectionFile)
        {
            throw new NotImplementedException();
        }
    }
}
