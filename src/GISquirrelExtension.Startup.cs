using System;

namespace Seldanix.GISquirrel
{
    public partial class GISquirrelExtension
    {
        public void Startup(ref object initializationData)
        {
            throw new NotImplementedException();
        }
    }
}
