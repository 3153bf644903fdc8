/*
 * Registers one push button on a Revit ribbon panel and links it to an availability class, a
 * ribbon command type and a window command. AddRibbonPanel fills a single button descriptor with
 * localised texts, a help URL, two pack-URI icons and the types to use, then passes it to a shared
 * setup helper. Command supplies licence lease data through GetAppInfo. The cloud-open callback
 * passes every conflict to the default handling.
 */
using System;
using System.Reflection;
using System.Windows.Media.Imaging;
using NORRALINUtils;
using NORRALINUtils.Availability;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

// ────────────────────────────────────────────────────────────
//  App.cs – Registers the DynaOne button in the Ribbon and
//           wires up the command / availability classes.
// ────────────────────────────────────────────────────────────

namespace Brimeto.Ribbon.DynaOne
{
    // ───────────────────── Application entry ─────────────────────
    class App : AbstractNORRALINApp
    {
        // ------------- Ribbon placement -------------
        public override string PanelTitle     => Resources.LocalisedTexts.CreatePanelTitle;
        /// <summary>
        /// The same value is reused as ButtonName in the descriptor below, so the startup name and
        /// the ribbon button name stay identical.
        /// </summary>
        public override string StartupButtonName => "NORRALINDynaOne";

        public override void AddRibbonPanel(UIControlledApplication application)
        {
            // Availability, RibbonCommand and Command are stored as Type objects rather than
            // instances, so the helper decides when they are created. The icon pack URIs name a
            // component assembly, so the PNG files must be embedded as WPF resources under
            // Resources in that assembly.
            var myButtonData = new NORRALINRibbonButtonData
            {
                TabName        = TabTitle,
                PanelTitle     = PanelTitle,
                ButtonName     = StartupButtonName,
                ButtonText     = Resources.LocalisedTexts.BtnTitleDynaOne,
                ButtonToolTip  = Resources.LocalisedTexts.BtnTooltipDynaOne,
                ButtonLongDescription = Resources.LocalisedTexts.BtnLongDescriptionDynaOne,

                AvailabilityType = typeof(Availability),
                ContextualHelp   = new ContextualHelp(
                                       ContextualHelpType.Url,
                                       Resources.LocalisedTexts.DynaOneDocsLink),

                Assembly         = Assembly.GetExecutingAssembly(),
                RibbonCommandType = typeof(RibbonCommand),

                CommandType      = typeof(Command),

                BigImage  = new BitmapImage(new Uri(
                                "pack://application:,,,/DynaOne;component/Resources/icon32.png")),
                SmallImage= new BitmapImage(new Uri(
                                "pack://application:,,,/DynaOne;component/Resources/icon16.png"))
            };

            // Nothing is registered until this static call receives the finished descriptor
            // together with the application.
            NORRALINRibbonButtonData.SetupRibbonPushButton(application, myButtonData);
        }
    }

    // ───────────────────── Availability logic ───────────────────
    public class Availability : AlwaysAvailable { }

    // ───────────────────── Command entry-point ──────────────────
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : AbstractCommand<Model, MainWindow>
    {
        /// <summary>
        /// The expression body means the lease lookup runs again on each call and is not cached
        /// here. It receives a product name, the executing assembly, a fixed key string and a
        /// boolean flag.
        /// </summary>
        public override Brimeto.AuthAPI.LeaseManager GetAppInfo()
            =>
            Brimeto.AuthAPI.UserStatus.Status.LeaseManagerFromAssembly(
                "DynaOne",
                Assembly.GetExecutingAssembly(),
                "{\"e\":\"AQAB\",\"kid\":\"product_<PRODUCT_ID>\",\"kty\":\"RSA\",\"n\":\"pWIbgFqmECnn4862Rede185c_L6j9Ysb_ABjViZxXrw0ctTlRTUCM8Sb7TZv7WarnkghDFeOEsTcwtpsLK5oq4mO1UgIZHhQPgd0g-WPwibT4frjngD6TKmRUOuW7F-SAucMP3cpEwbvouu8PeskW2Z1ISgkwRx1rRdAIKXkTZdEXWK8o8ctxwiO1Z1lbiTr_X1sTIKzby3knxn725gpjk7rchltniLaTVNHF9W_8f0dz0FncNgFd0snJjCKLtqIa1HaXSqBSCjaVy--P14HTDjVEkLykFhUEY3vMs02i84AVS20dvYem9ftSbWHZinpWXNP35vrA1v6FkX2CspJjA5sSRXgv13cECR2tvG4bhLR7WbD0pnfVfrRMXHlBP26CggCUX-QRJH3_-7u58KeBmoJu5It5cFkxFYoIyQarxw_zFLvfBFgEzNvkrakyGWdlYkSPUXz5kH7-OC-_CQVRntaPP507HH7wO4FnVLo12E0WPPz09xAzu1viVwW9XmUaAgXm0KHvtnyXF1BsDscN-hLTsTxDg-pNN4u__cGrn0kX9-oMLRViwUqGRZ4glh2DUpOauh_dNdbHI23Jh7ZjI6wBKr2qzSsWa1lQ66GktWDv_Ir4TJpIKuNJVqxkFzYnbPyI_fuZNu_9hBA_KZyuHa4mTvbJxP0YyLoHWrZPTU\"}",
                true);
    }

    /// <summary>
    /// Subclasses the default cloud-open callback without adding any state.
    /// </summary>
    public class OpenFromCloudCallback : DefaultOpenFromCloudCallback { 

public override OpenConflictResult OnOpenConflict(OpenConflictScenario scenario)
{
  // Delegating to the base class keeps the default conflict result for every scenario.
  return base.OnOpenConflict(scenario);
}
    }
}
