/*
 * Checks what DynaOne's App.OnStartup registers on a fresh UIControlledApplication, and what the
 * registered command returns when no lease is stored. The command is made by reflection from the
 * button's class name, as Revit would make it, and run with command data for a Revit that has no
 * document open.
 */
using Autodesk.Revit.UI;
using Brimeto.AuthAPI;
using Brimeto.Ribbon.DynaOne;
using Xunit;

namespace Security.Tests
{
    [Collection("licence server")]
    public class RibbonTests
    {
        private readonly LicenceServer server;
        /// <summary>
        /// Use points the library back at this server, since a LicensingTests test may have left it
        /// on the closed port.
        /// </summary>
        public RibbonTests(LicenceServer server) { this.server = server; server.Use(); }

        [Fact]
        public void StartupRegistersTheDynaOneButtonOnItsTabAndPanel()
        {
            var revit = new UIControlledApplication();

            Assert.Equal(Result.Succeeded, new App().OnStartup(revit));

            Assert.Equal(new[] { "Brimeto" }, revit.CreatedTabs);
            RibbonPanel panel = Assert.Single(revit.GetRibbonPanels("Brimeto"));
            Assert.Equal(Brimeto.Ribbon.Resources.LocalisedTexts.CreatePanelTitle, panel.Name);
            var button = Assert.IsType<PushButton>(Assert.Single(panel.GetItems()));
            Assert.Equal("NORRALINDynaOne", button.Name);
            Assert.Equal(typeof(Command).FullName, button.ClassName);
            Assert.Equal(typeof(Availability).FullName, button.AvailabilityClassName);
            Assert.EndsWith("DynaOne.dll", button.AssemblyName);
            Assert.Equal(ContextualHelpType.Url, button.GetContextualHelp().HelpType);
        }

        [Fact]
        public void CommandWithoutLicenceIsCancelledAfterTheCheck()
        {
            // Removing the stored lease makes the licence check go to the server.
            UserStatus.LicensingProduct.SetProductSetting($"/{LicenceServer.DynaOneUuid}/Lease", null);
            var revit = new UIControlledApplication();
            new App().OnStartup(revit);
            var button = (PushButton)revit.GetRibbonPanels("Brimeto")[0].GetItems()[0];
            // The class name is looked up in App's own assembly; GetType throws if it is not
            // there.
            var registered = (IExternalCommand)System.Activator.CreateInstance(typeof(App).Assembly.GetType(button.ClassName, true));
            string message = "";
            var data = Revit.CommandData();

            Result result = registered.Execute(data, ref message, new Autodesk.Revit.DB.ElementSet());

            Assert.Equal(Result.Cancelled, result);
            LeaseManager lease = UserStatus.Status.LeaseManagerFromUUID(LicenceServer.DynaOneUuid, "DynaOne");
            // LicenseChecked shows the check ran even though the command was cancelled.
            Assert.True(lease.LicenseChecked);
            // The stand-in publishes DynaOne 2.0.0, newer than this build: the flow is the outdated one.
            Assert.Equal(LeaseState.Outdated, lease.LeaseState);
            // No model was started: nothing waits for Revit's idling.
            Assert.Equal(0, data.Application.RunPendingExternalEvents());
        }
    }
}
