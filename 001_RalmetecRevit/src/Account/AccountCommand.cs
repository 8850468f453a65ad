/*
 * Revit external command that opens the account window for the running Revit application and
 * always reports success to Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Account
{
    [Transaction(TransactionMode.Manual)]
    public sealed class AccountCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            AccountWindow.Manage(data.Application);
            return Result.Succeeded;
        }
    }
}
