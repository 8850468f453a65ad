// Stands in for Revit's API (Autodesk.Revit.Attributes): a plain model of what the add-in uses.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}
