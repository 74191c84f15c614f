// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices, EditorInput and Runtime), not
// AutoCAD: only the members that CP_Bag, its example and its tests call. The Editor prompts on standard
// output and reads one line an answer from standard input; end of input is Esc.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    public class RXClass
    {
        public string DxfName { get; }
        internal RXClass(string dxfName) { DxfName = dxfName; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public Database Database { get; }
        public Editor Editor { get; }
        /// <summary>
        /// A public constructor here lets any Database become the active document; in AutoCAD a
        /// Document has no public constructor and comes from the DocumentManager.
        /// </summary>
        public Document(Database database) { Database = database; Editor = new Editor(this); }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static ApplicationServices.DocumentCollection DocumentManager { get; } = new ApplicationServices.DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None, OK, Cancel, Error }

    public class PromptResult
    {
        public PromptStatus Status { get; }
        public string StringResult { get; }
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
    }

    public class PromptIntegerResult : PromptResult
    {
        public int Value { get; }
        internal PromptIntegerResult(PromptStatus status, int value) : base(status, null) { Value = value; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() => ids;
    }

    public class PromptSelectionResult : PromptResult
    {
        public SelectionSet Value { get; }
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status, null) { Value = value; }
    }

    public class KeywordCollection : List<string> { }

    public class PromptKeywordOptions
    {
        public string Message { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public PromptKeywordOptions(string messageAndKeywords) { Message = messageAndKeywords; }
    }

    public class PromptIntegerOptions
    {
        public string Message { get; set; }
        public bool AllowNone { get; set; }
        public PromptIntegerOptions(string messageAndKeywords) { Message = messageAndKeywords; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class Editor
    {
        public ApplicationServices.Document Document { get; }
        internal Editor(ApplicationServices.Document document) { Document = document; }
        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>One answer, trimmed; null at end of input. A piped answer is echoed as a typed one would show.</summary>
        private string Ask(string prompt)
        {
            Console.Write(prompt);
            string answer = Console.ReadLine();
            if (Console.IsInputRedirected)
                Console.WriteLine(answer ?? "*Cancel*");
            return answer?.Trim();
        }

        /// <summary>An empty answer gives None; one that is no keyword is asked again unless arbitrary input is allowed.</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string answer = Ask(options.Message + "[" + string.Join("/", options.Keywords) + "] ");
                if (answer == null)
                    return new PromptResult(PromptStatus.Cancel, null);
                // An empty answer gives None whatever the options, since these options carry no
                // AllowNone; in AutoCAD AllowNone defaults to false, and an empty answer is then
                // refused.
                if (answer == "")
                    return new PromptResult(PromptStatus.None, "");
                string keyword = options.Keywords.Find(k => string.Equals(k, answer, StringComparison.OrdinalIgnoreCase));
                if (keyword != null || options.AllowArbitraryInput)
                    return new PromptResult(PromptStatus.OK, keyword ?? answer);
                WriteMessage("Invalid option keyword.\n");
            }
        }

        /// <summary>An empty answer gives None where allowed; one that is no integer is asked again.</summary>
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string answer = Ask(options.Message);
                if (answer == null)
                    return new PromptIntegerResult(PromptStatus.Cancel, 0);
                if (answer == "" && options.AllowNone)
                    return new PromptIntegerResult(PromptStatus.None, 0);
                if (int.TryParse(answer, out int value))
                    return new PromptIntegerResult(PromptStatus.OK, value);
                WriteMessage("Requires an integer value.\n");
            }
        }

        /// <summary>Model-space entities by handle, separated by spaces, or ALL; nothing selected gives Error.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            // Objects are chosen by typed hexadecimal handles or ALL, from model space only, and
            // nothing is picked on screen as in AutoCAD.
            string answer = Ask(options.MessageForAdding);
            if (answer == null)
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            string[] words = answer.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool all = words.Any(w => w.Equals("ALL", StringComparison.OrdinalIgnoreCase));
            BlockTable bt = (BlockTable)Document.Database.BlockTableId.GetObject(OpenMode.ForRead);
            ObjectId[] ids = ((BlockTableRecord)bt[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForRead))
                .Where(id => all || words.Any(w => w.Equals(id.GetObject(OpenMode.ForRead).Handle.ToString(), StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            if (ids.Length == 0)
                return new PromptSelectionResult(PromptStatus.Error, null);
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
    }
}
