// Stand-in for the phone's LINQ to SQL mapping attributes (System.Data.Linq.Mapping), with only the
// properties the models set. Read by the DataContext stand-in in this folder.
using System;

namespace System.Data.Linq.Mapping
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ColumnAttribute : Attribute
    {
        public string Storage { get; set; }
        public bool CanBeNull { get; set; } = true;
        public bool IsPrimaryKey { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class AssociationAttribute : Attribute
    {
        public string Name { get; set; }
        public string Storage { get; set; }
        public string ThisKey { get; set; }
        public string OtherKey { get; set; }
        public bool IsForeignKey { get; set; }
    }
}

namespace System.Data.Linq
{
    public class ForeignKeyReferenceAlreadyHasValueException : InvalidOperationException
    {
        public ForeignKeyReferenceAlreadyHasValueException()
            : base("Operation is not valid due to the current state of the object.")
        {
        }
    }
}
