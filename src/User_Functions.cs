using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace User_Functions
{
    /// <summary>Prompts and messages on the active document's command line.</summary>
    public static class User_Handler
    {
        private static Editor Ed => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

        public static void WriteLine(string message)
        {
            Ed.WriteMessage(message + "\n");
        }

        /// <summary>An empty reply gives defaultValue; false with value null when the prompt is cancelled.</summary>
        public static bool TryGetInt(string prompt, out int? value, int defaultValue)
        {
            PromptIntegerOptions opts = new PromptIntegerOptions(prompt);
            opts.AllowNone = true;
            PromptIntegerResult res = Ed.GetInteger(opts);
            value = null;
            if (res.Status == PromptStatus.None)
                value = defaultValue;
            else if (res.Status == PromptStatus.OK)
                value = res.Value;
            return value != null;
        }

        /// <summary>False when the selection is cancelled or empty.</summary>
        public static bool TrySelectEntities(string prompt, out ObjectId[] ids)
        {
            PromptSelectionOptions opts = new PromptSelectionOptions();
            opts.MessageForAdding = prompt;
            PromptSelectionResult res = Ed.GetSelection(opts);
            ids = res.Status == PromptStatus.OK ? res.Value.GetObjectIds() : null;
            return ids != null && ids.Length > 0;
        }
    }
}
