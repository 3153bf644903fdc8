namespace Brimeto.Ribbon.DynaOne
{
    /// <summary>
    /// How a workshared file is detached from its central model when opened; Model.GetDetachOption
    /// maps each value to Revit's DetachFromCentralOption.
    /// </summary>
    public enum DetachOpt
    {
        DoNotDetach,
        DetachAndPreserveWorksets,
        DetachAndDiscardWorksets
    }

    /// <summary>
    /// Which worksets are opened; Model.GetWorksetConfig maps each value to Revit's
    /// WorksetConfigurationOption.
    /// </summary>
    public enum WorksetConfigOpt
    {
        OpenAll,
        CloseAll,
        OpenLastViewed
    }

    /// <summary>
    /// Kind of Revit file, named as its extension: Model.OpenCurrent writes the value into the
    /// local copy's file name.
    /// </summary>
    public enum FileType
    {
        rvt,
        rfa,
        rte
    }
}
