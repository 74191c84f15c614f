using Autodesk.AutoCAD.DatabaseServices;

namespace Layer_Functions
{
    public static class Layer_Handler
    {
        /// <summary>
        /// Returns the layer name, first adding the layer to the drawing's layer table where it is
        /// missing. The layer is added in a transaction of its own, kept only if the caller's commits.
        /// </summary>
        public static string GetLayer(Database db, string name)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (!lt.Has(name))
                {
                    lt.UpgradeOpen();
                    LayerTableRecord ltr = new LayerTableRecord();
                    ltr.Name = name;
                    lt.Add(ltr);
                    tr.AddNewlyCreatedDBObject(ltr, true);
                }
                tr.Commit();
            }
            return name;
        }
    }
}
