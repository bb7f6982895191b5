// Stand-in for the SQLiteNetExtensions attributes (the package is not served here). The relations they mark
// are kept by the data store stand-in (SQLiteDataStore.cs); sqlite-net maps no column for OneToMany and ManyToOne.
using System;
using SQLite;

namespace SQLiteNetExtensions.Attributes
{
    public class OneToManyAttribute : IgnoreAttribute { }

    public class ManyToOneAttribute : IgnoreAttribute { }

    public class ForeignKeyAttribute : Attribute
    {
        public ForeignKeyAttribute(Type foreignType)
        {
            ForeignType = foreignType;
        }

        public Type ForeignType { get; }
    }
}
