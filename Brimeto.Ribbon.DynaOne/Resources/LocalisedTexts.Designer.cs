// Accessor for LocalisedTexts.resx, in the form the resource generator writes.
namespace Brimeto.Ribbon.Resources
{
    using System.Globalization;
    using System.Resources;

    public class LocalisedTexts
    {
        private static ResourceManager resourceMan;

        public static ResourceManager ResourceManager
            => resourceMan ??= new ResourceManager("Brimeto.Ribbon.Resources.LocalisedTexts", typeof(LocalisedTexts).Assembly);

        public static CultureInfo Culture { get; set; }

        public static string Abort => ResourceManager.GetString("Abort", Culture);

        public static string AddFiles => ResourceManager.GetString("AddFiles", Culture);

        public static string Audit => ResourceManager.GetString("Audit", Culture);

        public static string BrimetoSupportLink => ResourceManager.GetString("BrimetoSupportLink", Culture);

        public static string Browse => ResourceManager.GetString("Browse", Culture);

        public static string BtnLongDescriptionDynaOne => ResourceManager.GetString("BtnLongDescriptionDynaOne", Culture);

        public static string BtnTitleDynaOne => ResourceManager.GetString("BtnTitleDynaOne", Culture);

        public static string BtnTooltipDynaOne => ResourceManager.GetString("BtnTooltipDynaOne", Culture);

        public static string Central => ResourceManager.GetString("Central", Culture);

        public static string Close => ResourceManager.GetString("Close", Culture);

        public static string CloseAfterProcessing => ResourceManager.GetString("CloseAfterProcessing", Culture);

        public static string ContactSupport => ResourceManager.GetString("ContactSupport", Culture);

        public static string CreatePanelTitle => ResourceManager.GetString("CreatePanelTitle", Culture);

        public static string CreateReport => ResourceManager.GetString("CreateReport", Culture);

        public static string DetachOption => ResourceManager.GetString("DetachOption", Culture);

        public static string Directory => ResourceManager.GetString("Directory", Culture);

        public static string DropFilesHere => ResourceManager.GetString("DropFilesHere", Culture);

        public static string DynaOneDocsLink => ResourceManager.GetString("DynaOneDocsLink", Culture);

        public static string DynamoScript => ResourceManager.GetString("DynamoScript", Culture);

        public static string EnableInputs => ResourceManager.GetString("EnableInputs", Culture);

        public static string Error => ResourceManager.GetString("Error", Culture);

        public static string ErrorDialogMessage => ResourceManager.GetString("ErrorDialogMessage", Culture);

        public static string Errors => ResourceManager.GetString("Errors", Culture);

        public static string FileOpenWarnings => ResourceManager.GetString("FileOpenWarnings", Culture);

        public static string ForMoreInfo => ResourceManager.GetString("ForMoreInfo", Culture);

        public static string Include => ResourceManager.GetString("Include", Culture);

        public static string Inputs => ResourceManager.GetString("Inputs", Culture);

        public static string Name => ResourceManager.GetString("Name", Culture);

        public static string OpenCentral => ResourceManager.GetString("OpenCentral", Culture);

        public static string OpenLocal => ResourceManager.GetString("OpenLocal", Culture);

        public static string Outputs => ResourceManager.GetString("Outputs", Culture);

        public static string Processed => ResourceManager.GetString("Processed", Culture);

        public static string RelinquishAll => ResourceManager.GetString("RelinquishAll", Culture);

        public static string SaveFiles => ResourceManager.GetString("SaveFiles", Culture);

        public static string SelectDynamoScript => ResourceManager.GetString("SelectDynamoScript", Culture);

        public static string Start => ResourceManager.GetString("Start", Culture);

        public static string SyncWithCentral => ResourceManager.GetString("SyncWithCentral", Culture);

        public static string Type => ResourceManager.GetString("Type", Culture);

        public static string UnsupportedFilesFound => ResourceManager.GetString("UnsupportedFilesFound", Culture);

        public static string Value => ResourceManager.GetString("Value", Culture);

        public static string Version => ResourceManager.GetString("Version", Culture);

        public static string Warning => ResourceManager.GetString("Warning", Culture);

        public static string Warnings => ResourceManager.GetString("Warnings", Culture);

        public static string WorksetConfiguration => ResourceManager.GetString("WorksetConfiguration", Culture);

        public static string Workshared => ResourceManager.GetString("Workshared", Culture);
    }
}
