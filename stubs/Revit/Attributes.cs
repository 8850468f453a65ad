// Stands in for Revit's API (Autodesk.Revit.Attributes): a plain model of what the add-in uses.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) => Option = option;
        public RegenerationOption Option { get; }
    }
}
