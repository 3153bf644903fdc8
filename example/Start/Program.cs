// Revit's part, as the stand-in host does it: load the add-in named by its manifest, start it, then
// run the command behind the button it registered.
using System;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    static int Main()
    {
        Assembly addIn = Assembly.LoadFrom(AppDomain.CurrentDomain.BaseDirectory + "DynaOne.dll");
        var revit = new UIControlledApplication();
        var app = (IExternalApplication)Activator.CreateInstance(addIn.GetType("Brimeto.Ribbon.DynaOne.App", true));
        Console.WriteLine($"OnStartup: {app.OnStartup(revit)}");

        PushButton button = null;
        foreach (string tab in revit.CreatedTabs)
            foreach (RibbonPanel panel in revit.GetRibbonPanels(tab))
                foreach (RibbonItem item in panel.GetItems())
                {
                    button = (PushButton)item;
                    Console.WriteLine($"Registered: tab '{tab}', panel '{panel.Name}', button '{button.Name}' ('{button.ItemText}') -> {button.ClassName} in {button.AssemblyName}");
                }

        var command = (IExternalCommand)Activator.CreateInstance(addIn.GetType(button.ClassName, true));
        var data = new ExternalCommandData { Application = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) };
        string message = "";
        Result result = command.Execute(data, ref message, new ElementSet());
        string uuid = addIn.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>().Value;
        var lease = Brimeto.AuthAPI.UserStatus.Status.LeaseManagerFromUUID(uuid, "DynaOne");
        Console.WriteLine($"Licence check against {Brimeto.AuthAPI.UserStatus.BaseApiURL}: {lease.LeaseState} (checked: {lease.LicenseChecked})");
        Console.WriteLine($"Command: {result}");
        return 0;
    }
}
