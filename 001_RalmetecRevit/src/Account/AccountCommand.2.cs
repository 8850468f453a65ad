/*
 * Revit external command that passes the running UI application to AccountWindow.Manage, then
 * reports success.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Account;

/// <summary>
/// In manual mode Revit opens no transaction, so any model edits must start their own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class AccountCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        AccountWindow.Manage(data.Application);
        return Result.Succeeded;
    }
}
