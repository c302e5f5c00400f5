/*
 * Marks a class with a database type it applies to; a class may carry several, and subclasses
 * inherit them.
 */
namespace Seldanix.GISquirrel
{
    using System;
    using System.Runtime.InteropServices;

    [ComVisible(false), AttributeUsage(AttributeTargets.Class, AllowMultiple=true, Inherited=true)]
    public class DatabaseTypeAttribute : Attribute
    {
        public DatabaseTypeAttribute(DatabaseType dbType)
        {
            this.DbType = dbType;
        }

        public DatabaseType DbType { get; set; }
    }
}
