using System;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
  /// <summary>
  /// COM-registered command that imports one map layer into a new database table.
  /// </summary>
  [Guid( "6A1E2F3B-8C4D-4E5F-9A7B-1C2D3E4F5A6B" )]
  [ComVisible( true )]
  public class ImportLayer : CommandBaseClass
  {
    public override void OnClick()
    {
      throw new NotImplementedException();
    }

    public override string Message
    {
      get { throw new NotImplementedException(); }
    }

    public override string Caption
    {
      get { throw new NotImplementedException(); }
    }
  }
}
