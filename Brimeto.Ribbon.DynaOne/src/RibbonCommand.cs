/*
 * Declares the ribbon's external command type with manual transaction and regeneration modes, a
 * minimal ICommand that forwards to a delegate, and a failure preprocessor that deletes one kind
 * of link warning.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Ribbon.Resources;
using NORRALINUtils;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brimeto.Ribbon.DynaOne
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    class RibbonCommand : AbstractRibbonCommand
    {
        /// <summary>
        /// Static, so a single value is shared by every RibbonCommand.
        /// </summary>
        public static Type Command { get; set; }
    }
    class SimpleRelayCommand : ICommand
    {
        Action<object> _action;

        public SimpleRelayCommand(Action<object> action)
        {
            _action = action;
        }
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Handlers are discarded, so CanExecute is never re-queried; it always returns true
        /// anyway.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            // The action is not null-checked at construction, so a null one fails only when the
            // command runs.
            _action(parameter);
        }
    }

    /// <summary>
    /// This class removes the warnings about a linked file being open in another document when we set the file to active.
    /// </summary>
    public class WarningSwallower : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            IList<FailureMessageAccessor> failures = a.GetFailureMessages();

            foreach (FailureMessageAccessor f in failures)
            {
                FailureDefinitionId id = f.GetFailureDefinitionId();
                // Only the warning about a linked file being open in another document is deleted.
                // All other messages are left for normal handling, and processing continues.
                if (BuiltInFailures.LinkFailures.LinkedFileOpenInOtherDoc == id)
                {
                    a.DeleteWarning(f);
                }
            }

            return FailureProcessingResult.Continue;
        }
    }
}
