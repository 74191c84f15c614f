/*
 * Registers two AutoCAD commands. CPBAGSETTING repeatedly offers four keywords and stores a
 * positive integer for the chosen one through BagModel's static properties, which save it at once.
 * CPBAG asks for a selection, then in one transaction runs initBagHost and modelBag for each
 * selected entity, prints any per-entity error or message, and commits all the created solids
 * together.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Linq;
using Layer_Functions;
using User_Functions;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace CP_Bag
{
    public class Commands
    {
        /// <summary>
        /// Runs until the keyword prompt is cancelled or a value is rejected; each accepted value
        /// is saved before the next prompt.
        /// </summary>
        [CommandMethod("CPBAGSETTING")]
        public void cmd_cpbagsetting()
        {
            PromptKeywordOptions opts = new PromptKeywordOptions("Please select settings : ");
            opts.AllowArbitraryInput = false;

            string widthKeyword = "WidthDefault";
            string heightKeyword = "HeightDefault";
            string fullToteKeyword = "FullToteHeight";
            string emptyToteKeyword = "EmptyToteHeight";
            opts.Keywords.Add(widthKeyword);
            opts.Keywords.Add(heightKeyword);
            opts.Keywords.Add(fullToteKeyword);
            opts.Keywords.Add(emptyToteKeyword);
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            while (true)
            {
                PromptResult selRes = ed.GetKeywords(opts);
                if (selRes.Status != PromptStatus.OK)
                    return;

                string res = selRes.StringResult;

                // Compare with ignoreCase true matches the keyword whatever its letter case.
                if (string.Compare(res, widthKeyword, true) == 0)
                {
                    bool gotInt = User_Handler.TryGetInt("What is the default width of the volume ? ", out int? value, 0);
                    // A failed, null, zero or negative entry ends the whole command; values
                    // accepted earlier in this run stay saved.
                    if (!gotInt || value == null || value <= 0)
                    {
                        User_Handler.WriteLine("Invalid input, Program terminated.");
                        return;
                    }

                    BagModel.DefaultWidth = value.Value;
                    User_Handler.WriteLine(string.Format("Default Baggage Width is set to : {0}.", value.Value));
                    continue;
                }
                else if (string.Compare(res, heightKeyword, true) == 0)
                {
                    bool gotInt = User_Handler.TryGetInt("What is the default height of the volume ? ", out int? value, 0);
                    if (!gotInt || value == null || value <= 0)
                    {
                        User_Handler.WriteLine("Invalid input, Program terminated.");
                        return;
                    }
                    BagModel.DefaultHeight = value.Value;
                    User_Handler.WriteLine(string.Format("Default Baggage Height is set to : {0}.", value.Value));
                    continue;
                }
                else if (string.Compare(res, fullToteKeyword, true) == 0)
                {
                    bool gotInt = User_Handler.TryGetInt("What is the height of the full tote ? ", out int? value, 0);
                    if (!gotInt || value == null || value <= 0)
                    {
                        User_Handler.WriteLine("Invalid input, Program terminated.");
                        return;
                    }
                    BagModel.FullToteHeight = value.Value;
                    User_Handler.WriteLine(string.Format("Full Tote height is set to : {0}.", value.Value));
                    continue;
                }
                else if (string.Compare(res, emptyToteKeyword, true) == 0)
                {
                    bool gotInt = User_Handler.TryGetInt("What is the height of the empty tote ? ", out int? value, 0);
                    if (!gotInt || value == null || value <= 0)
                    {
                        User_Handler.WriteLine("Invalid input, Program terminated.");
                        return;
                    }
                    BagModel.EmptyToteHeight = value.Value;
                    User_Handler.WriteLine(string.Format("Empty Tote height is set to : {0}.", value.Value));
                    continue;
                }
                else
                {
                    User_Handler.WriteLine("Invalid Keyword.");
                }
            }
        }

        [CommandMethod("CPBAG")]
        public void cmd_cpbag()
        {
            ObjectId[] selIds = null;

            // select  
            bool res = User_Handler.TrySelectEntities(
                "Please Select Conveyor to add Volumes : ",
                out selIds);

            // An empty or failed selection ends the command before any transaction is started.
            if (!res || selIds == null || selIds.Count() == 0)
            {
                User_Handler.WriteLine("Invalid Selection, Program terminated.");
                return;
            }


            // One transaction covers all hosts; if an exception escapes the loop, the transaction
            // is disposed without a commit and none of the solids are kept.
            using (Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                // A single model is reused for every id because initBagHost resets its per-host
                // state.
                BagModel bagModel = new BagModel(tr);
                foreach (ObjectId id in selIds)
                {
                    try
                    {
                        // Entities that are not block references, or whose definition cannot be
                        // opened, are skipped without a message.
                        bool brRes = bagModel.initBagHost(id);
                        if (!brRes)
                            continue;

                        // build the 3d box in the model space 
                        bagModel.modelBag();
                    }
                    catch (Exception ex)
                    {
                        // Exception is aliased to the AutoCAD runtime exception at the top, so
                        // only that type is caught here and the loop moves on; other exception
                        // types leave the loop.
                        User_Handler.WriteLine(ex.Message);
                        continue;
                    }
                    finally
                    {
                        // Runs after every entity, including skipped and failed ones, so Message
                        // is printed whenever it is not blank at that point.
                        if (!string.IsNullOrWhiteSpace(bagModel.Message))
                        {
                            User_Handler.WriteLine(bagModel.Message);
                        }
                    }
                }

                // output 
                tr.Commit();
            }
        }
    }
}
