/*
 * Builds 3D envelope solids for conveyor block references by sweeping a w-by-h rectangular profile
 * along each centreline curve inside the chosen block definition and placing the solids in model
 * space. A caller constructs the model with an open transaction, then for each block reference
 * calls initBagHost, which resets per-host state and captures the block's transform and layer. It
 * then calls modelBag, which picks the profile size and target layer and hands each polyline, line
 * or arc in the definition to its sweep method. Each solid is moved by the block transform, with
 * an extra rotation for blocks lying on their side, and appended to model space inside the
 * caller's transaction. Straight paths already swept for the current host are skipped by comparing
 * sums of coarse coordinate keys.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using Block_Functions;
using Layer_Functions;
using User_Functions;
using System.Text.RegularExpressions;
using CP_Bag.Properties;



namespace CP_Bag
{
    public class BagModel
    {
        // AutoCAD variable
        BlockTableRecord ms;
        /// <summary>
        /// Definition of the current host block; its entities are the centrelines that get swept,
        /// and for CB hosts its name also selects the width.
        /// </summary>
        BlockTableRecord btr;
        /// <summary>
        /// Every read and every new solid goes through this transaction, so nothing is saved until
        /// the caller commits it.
        /// </summary>
        public Autodesk.AutoCAD.DatabaseServices.Transaction tr { get; set; }
        /// <summary>
        /// Used by modelBag to read the LOGISTIC_PROP attribute of the current host; set back to
        /// Null between hosts.
        /// </summary>
        private ObjectId BlockReferenceId { get; set; }
        /// <summary>
        /// Counts centreline entities found on the recognised layers, including ones then skipped
        /// as duplicates or as arcs too far from the origin.
        /// </summary>
        public int centerLineCount { get; set; }


        /// <summary>
        /// Set when the host's block name matches cbNamePattern; it switches modelBag to
        /// attribute-driven height, name-driven width and no arc handling.
        /// </summary>
        private bool isCrisBag = false;
        private string hostLayer = "";
        /// <summary>
        /// Layer given to new solids when the host layer is blank; otherwise modelBag builds the
        /// name from the host layer and the height.
        /// </summary>
        private string bagLayer = "BGH_CON_ENVELOPE";
        /// <summary>
        /// Matches names that start with CB, any one character, a hyphen and a digit from 1 to 9,
        /// so CBA-3 matches but CB-1 does not.
        /// </summary>
        private Regex cbNamePattern = new Regex(@"^CB.-[1-9]");

        /// <summary>
        /// Sums of hash_point keys for paths already swept for this host; consulted only for lines
        /// and for polylines whose first segment is straight.
        /// </summary>
        HashSet<int> lineRoutingHash = new HashSet<int>();
        /// <summary>
        /// The host's BlockTransform, mapping definition coordinates to world coordinates; solids
        /// are built in definition space and then moved with it.
        /// </summary>
        public Matrix3d convMatrix { get; set; }
        /// <summary>
        /// Applied before convMatrix; stays identity unless initBagHost finds the block lying on
        /// its side.
        /// </summary>
        private Matrix3d correctionMatrix = Matrix3d.Identity;
        /// <summary>
        /// Set by modelBag when a volume cannot be built; the CPBAG command prints it after each
        /// host.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Returns per-host state to its starting values; tr, ms, btr, convMatrix and Message keep
        /// their current values.
        /// </summary>
        public void resetClass()
        {
            centerLineCount = 0;
            isCrisBag = false;
            hostLayer = "";
            bagLayer = "BGH_CON_ENVELOPE";
            cbNamePattern = new Regex(@"^CB.-[1-9]");
            lineRoutingHash = new HashSet<int>();
            correctionMatrix = Matrix3d.Identity;
            BlockReferenceId = ObjectId.Null;
        }

        /// <summary>
        /// Returns false, with state already reset, unless the id is a block reference whose
        /// definition opens; on success it records the reference id, layer, transform and CB status
        /// and returns true.
        /// </summary>
        public bool initBagHost(ObjectId id)
        {
            resetClass();
            if (id == ObjectId.Null)
                return false;

            // Checking the DXF class first means non-block entities in the selection are never
            // opened.
            if (id.ObjectClass.DxfName != "INSERT")
                return false;

            BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            if (br == null)
                return false;

            // Opened read-only; modelBag iterates this definition's entities as sweep paths.
            this.btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            if (this.btr == null)
                return false;

            this.BlockReferenceId = id;
            this.hostLayer = br.Layer;
            // When the block's Z axis is nearly horizontal (its Z component under 0.001),
            // correctionMatrix turns the definition by 90 degrees first: about X when the block's
            // Y axis points more upward than its X axis, otherwise about Y.
            this.convMatrix = br.BlockTransform;

            // render the 3d object based on the plan view. 
            if (Math.Abs(this.convMatrix.CoordinateSystem3d.Zaxis.Z) < 0.001)
            {
                // look from the side
                if (this.convMatrix.CoordinateSystem3d.Yaxis.Z > this.convMatrix.CoordinateSystem3d.Xaxis.Z)
                {
                    // Rotate -90 degree about the X axis
                    correctionMatrix = Matrix3d.Rotation(-Math.PI / 2, new Vector3d(1, 0, 0), default(Point3d));
                }
                else
                {
                    // Rotate 90 degree about the Y axis
                    correctionMatrix = Matrix3d.Rotation(Math.PI / 2, new Vector3d(0, 1, 0), default(Point3d));
                }
            }



            // Tested against the referenced block's name, so every insert of a matching definition
            // is handled the same way.
            this.isCrisBag = this.cbNamePattern.IsMatch(br.Name);

            return true;
        }

        /// <summary>
        /// Profile height for non-tote hosts, stored as a user-scoped setting whose shipped default
        /// is 0; the getter returns 800 for any stored value of 0 or less, and the setter saves
        /// immediately so a new value persists across sessions.
        /// </summary>
        public static int DefaultHeight
        {
            get
            {
                int output = CP_Bag.Properties.Settings.Default.volume_height;
                return output <= 0 ? 800 : output;
            }
            set
            {
                CP_Bag.Properties.Settings.Default.volume_height = value;
                CP_Bag.Properties.Settings.Default.Save();
            }
        }
        /// <summary>
        /// Same pattern as DefaultHeight, falling back to 1000 when the stored value is 0 or less.
        /// </summary>
        public static int DefaultWidth
        {
            get
            {
                int output = CP_Bag.Properties.Settings.Default.volume_width;
                return output <= 0 ? 1000 : output;
            }
            set
            {
                CP_Bag.Properties.Settings.Default.volume_width = value;
                CP_Bag.Properties.Settings.Default.Save();
            }
        }
        /// <summary>
        /// Same pattern, falling back to 800; used for CB hosts whose LOGISTIC_PROP marks a full
        /// tote.
        /// </summary>
        public static int FullToteHeight
        {
            get
            {
                int output = CP_Bag.Properties.Settings.Default.full_tote_height;
                return output <= 0 ? 800 : output;
            }
            set
            {
                CP_Bag.Properties.Settings.Default.full_tote_height = value;
                CP_Bag.Properties.Settings.Default.Save();
            }
        }
        /// <summary>
        /// Same pattern, falling back to 300; used for CB hosts whose LOGISTIC_PROP marks an empty
        /// tote.
        /// </summary>
        public static int EmptyToteHeight
        {
            get
            {
                int output = CP_Bag.Properties.Settings.Default.empty_tote_height;
                return output <= 0 ? 300 : output;
            }
            set
            {
                CP_Bag.Properties.Settings.Default.empty_tote_height = value;
                CP_Bag.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Opens the block table and model space of the working database for read; add_volume_to_ms
        /// upgrades model space only while appending.
        /// </summary>
        public BagModel(Transaction transaction)
        {
            this.tr = transaction;
            BlockTable bt = tr.GetObject(HostApplicationServices.WorkingDatabase.BlockTableId, OpenMode.ForRead) as BlockTable;
            this.ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
        }


        /// <summary>
        /// Width and height start from the saved defaults and CB hosts override them; then the
        /// layer name is derived and each entity of the definition is dispatched by DXF name.
        /// </summary>
        public void modelBag()
        {
            this.centerLineCount = 0;
            int width = DefaultWidth;
            int height = DefaultHeight;
            if (this.isCrisBag)
            {
                // Tote heights apply only when LOGISTIC_PROP exists and is not blank; matching is
                // by substring after lower-casing, so XSBE-1 picks EmptyToteHeight, and a value
                // holding both an empty and a full marker ends with the full height because that
                // check runs second.
                bool res = Attribute_Handler.TryGetAttribute(this.BlockReferenceId, "LOGISTIC_PROP", out string logistic_prop);
                if(res && !string.IsNullOrWhiteSpace(logistic_prop))
                {
                    logistic_prop = logistic_prop.ToLower();
                    if(res &&EmptyToteHeight > 0)
                    {
                        if (logistic_prop.Contains("sbe") || logistic_prop.Contains("lbe"))
                        {
                            height = EmptyToteHeight;
                        }
                    }
                    if (res && FullToteHeight > 0)
                    {
                        if (logistic_prop.Contains("sbf") || logistic_prop.Contains("lbf"))
                        {
                            height = FullToteHeight;
                        }
                    }
                }


                string blockName = btr.Name;
                // ST-W-LBSB must be tested before ST-W because any name containing the first also
                // contains the second; every other CB name gets 950.
                if (blockName.Contains("ST-W-LBSB"))
                {
                    width = 1700;
                }else if(blockName.Contains("ST-W"))
                {
                    width = 1200;
                }
                else
                {
                    width = 950;
                }
            }

            // Sets Message and builds nothing for this host.
            if (width == 0 || height == 0)
            {
                this.Message = "the height or width is zero, unable to create volume";
                return;
            }

            // formatting the layer
            if (!string.IsNullOrWhiteSpace(hostLayer))
            {
                // The layer is the host layer plus BAG_ and the height, with an underscore added
                // only when the host layer lacks a trailing one: CONV_ and CONV at height 800 both
                // give CONV_BAG_800.
                if (hostLayer.EndsWith("_"))
                {
                    bagLayer = hostLayer + string.Format("BAG_{0}", height);
                }
                else
                {
                    bagLayer = hostLayer + string.Format("_BAG_{0}", height);
                }
            }


            // CB hosts sweep only polylines and lines; other hosts also sweep arcs. Entities of
            // any other type are ignored.
            if (this.isCrisBag)
            {
                foreach (ObjectId id in btr)
                {
                    if (id.ObjectClass.DxfName == "LWPOLYLINE")
                    {
                        this.model_based_on_polyline(id, width, height);
                    }
                    else if (id.ObjectClass.DxfName == "LINE")
                    {
                        this.model_based_on_line(id, width, height);
                    }
                }
            }
            else
            {
                foreach (ObjectId id in btr)
                {
                    if (id.ObjectClass.DxfName == "LWPOLYLINE")
                    {
                        this.model_based_on_polyline(id, width, height);
                    }
                    else if (id.ObjectClass.DxfName == "LINE")
                    {
                        this.model_based_on_line(id, width, height);
                    }
                    else if (id.ObjectClass.DxfName == "ARC")
                    {
                        this.model_based_on_arc(id, width, height);
                    }
                }
            }
        }

        /// <summary>
        /// Sweeps the profile along a lightweight polyline of at least 100 units on one of the two
        /// centreline layers. The profile plane must face the path's start direction, so its normal
        /// is the first segment's direction, or for an arc segment its start tangent.
        /// </summary>
        private void model_based_on_polyline(ObjectId id, int w, int h)
        {
            Polyline pline = tr.GetObject(id, OpenMode.ForRead) as Polyline;
            if (pline == null)
                return;
            if (pline.Length < 100)
                return;

            string layer = pline.Layer.Trim();
            // Layer names are trimmed; the first name is compared case-insensitively by
            // upper-casing, the second must match exactly.
            if (layer.ToUpper().Equals("BGH_BLK_DET_CENTER LINES") || layer.Equals("BGH_BLK_DET_C-LINE"))
            {
                this.centerLineCount++;
                Point3d p1 = pline.GetPoint3dAt(0);
                // A vertex repeated at the start gives no direction, so the first vertex apart
                // from p1 and the bulge of the segment leading to it are used.
                int next = 1;
                // Never passes the last vertex; for vertices (0,0), (0,0), (50,0) the loop ends
                // with next at 2.
                while (next < pline.NumberOfVertices - 1 && p1.DistanceTo(pline.GetPoint3dAt(next)) < 0.001)
                    next++;
                Point3d p2 = pline.GetPoint3dAt(next);
                // create normal from first bulge 
                double bulge = pline.GetBulgeAt(next - 1);

                Vector3d norm = new Vector3d(1, 0, 0);
                // A zero bulge means the first segment is straight, so its chord is already the
                // start direction.
                if (Math.Abs(bulge) < double.Epsilon)
                {
                    // is a line
                    norm = SafeNormalize(p1.GetVectorTo(p2));


                    // Every vertex contributes to the key, so a polyline with the same coarse
                    // vertices as one already swept for this host is skipped.
                    int hash = 0;
                    for (int i = 0; i < pline.NumberOfVertices; i++)
                    {
                        hash += this.hash_point(pline.GetPoint3dAt(i));
                    }
                    if (this.lineRoutingHash.Contains(hash))
                    {
                        return;
                    }
                    this.lineRoutingHash.Add(hash);
                }
                else
                {
                    // first segment is an arc
                    norm = SafeNormalize(p1.GetVectorTo(p2));
                    // rotate the normal matrix around z axis
                    double angle = 4 * Math.Atan(bulge);
                    // A bulge b spans an included angle of 4·atan(b), and the start tangent lies
                    // half that angle from the chord, turned against the arc's direction; for b =
                    // 1, a semicircle with angle π, the chord direction is turned by −90 degrees
                    // about Z.
                    Matrix3d mat = Matrix3d.Rotation(-angle / 2d, new Vector3d(0, 0, 1), default(Point3d));
                    norm = norm.TransformBy(mat);

                }


                // drawing the outline
                Polyline pl = new Polyline();
                pl.SetDatabaseDefaults();
                // Rectangle centred on the path, w wide and rising h from it; w / 2 is integer
                // division, so an odd width such as 1001 gives ±500.
                pl.AddVertexAt(0, new Point2d(w / 2, 0), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(w / 2, h), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(-w / 2, h), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(-w / 2, 0), 0, 0, 0);
                pl.Closed = true;

                // The outline lies in the plane through the origin perpendicular to norm; the
                // displacement below moves it onto p1, where the sweep starts.
                pl.Normal = norm;

                Matrix3d displacementMatrix = Matrix3d.Displacement(p1.GetAsVector());

                // create region
                DBObjectCollection col = new DBObjectCollection();
                col.Add(pl);

                // A single closed rectangle yields exactly one region, taken as index 0.
                Region reg = Region.CreateFromCurves(col)[0] as Region;
                reg.TransformBy(displacementMatrix);
                // extrude along path
                Solid3d s3d = new Solid3d();
                s3d.SetDatabaseDefaults();
                s3d.ExtrudeAlongPath(reg, pline, 0);

                // PostMultiplyBy gives convMatrix × correctionMatrix, so the correction acts first
                // in definition coordinates and the block transform second.
                s3d.TransformBy(convMatrix.PostMultiplyBy(correctionMatrix));
                s3d.Layer = Layer_Handler.GetLayer(HostApplicationServices.WorkingDatabase, this.bagLayer);
                add_volume_to_ms(s3d);
                // The outline, collection and region never enter the database, so they are
                // disposed once the solid has been added.
                reg.Dispose();
                col.Dispose();
                pl.Dispose();
            }
        }

        /// <summary>
        /// Same sweep for a LINE centreline of at least 100 units; here every line is checked for
        /// duplicates using the keys of its two ends, and errors while building the region or
        /// sweeping are reported with the block name instead of ending the host.
        /// </summary>
        private void model_based_on_line(ObjectId id, int w, int h)
        {
            Line line = tr.GetObject(id, OpenMode.ForRead) as Line;
            if (line == null)
                return;
            if (line.Length < 100)
                return;

            string layer = line.Layer.Trim();
            if (layer.ToUpper().Equals("BGH_BLK_DET_CENTER LINES") || layer.Equals("BGH_BLK_DET_C-LINE"))
            {
                this.centerLineCount++;
                Point3d p1 = line.StartPoint;
                Point3d p2 = line.EndPoint;
                // determine if the point has been used before
                int hash = hash_point(p1) + hash_point(p2);
                // The sum of both end keys is the same whichever end is first, so a line drawn in
                // reverse also counts as already swept.
                if (this.lineRoutingHash.Contains(hash))
                {
                    return;
                }
                this.lineRoutingHash.Add(hash);

                Vector3d norm = p1.GetVectorTo(p2);

                // drawing the outline
                Polyline pl = new Polyline();
                pl.SetDatabaseDefaults();
                pl.AddVertexAt(0, new Point2d(w / 2, 0), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(w / 2, h), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(-w / 2, h), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(-w / 2, 0), 0, 0, 0);
                pl.Closed = true;

                pl.Normal = norm;
                Matrix3d displacementMatrix = Matrix3d.Displacement(p1.GetAsVector());


                try
                {
                    // create region
                    DBObjectCollection col = new DBObjectCollection();
                    col.Add(pl);

                    Region reg = Region.CreateFromCurves(col)[0] as Region;
                    reg.TransformBy(displacementMatrix);
                    // extrude along path
                    Solid3d s3d = new Solid3d();
                    s3d.SetDatabaseDefaults();
                    s3d.ExtrudeAlongPath(reg, line, 0);

                    s3d.TransformBy(convMatrix.PostMultiplyBy(correctionMatrix));
                    s3d.Layer = Layer_Handler.GetLayer(HostApplicationServices.WorkingDatabase, this.bagLayer);
                    add_volume_to_ms(s3d);
                    reg.Dispose();
                    col.Dispose();
                    pl.Dispose();
                }
                catch (Exception ex)
                {
                    // Written to the command line; modelBag's loop then carries on with the next
                    // entity.
                    User_Handler.WriteLine(string.Format("{0} has found error : ", btr.Name) + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sweeps an ARC centreline for non-CB hosts with no length or duplicate check; the arc is
        /// used only when one of its ends lies within 500 units of the definition origin, and the
        /// sweep is anchored at that end.
        /// </summary>
        private void model_based_on_arc(ObjectId id, int w, int h)
        {
            Arc arc = tr.GetObject(id, OpenMode.ForRead) as Arc;
            if (arc == null)
                return;
            string layer = arc.Layer.Trim();
            if (layer.ToUpper().Equals("BGH_BLK_DET_CENTER LINES") || layer.Equals("BGH_BLK_DET_C-LINE"))
            {
                this.centerLineCount++;
                // Ends are taken into the arc's own coordinate system to compare their distances
                // from its origin, then mapped back with Ecs for use.
                Point3d p1 = arc.StartPoint.TransformBy(arc.Ecs.Inverse());
                Point3d p2 = arc.EndPoint.TransformBy(arc.Ecs.Inverse());
                Point3d nearEnd;
                Point3d farEnd;
                // The end closer to the origin becomes nearEnd; on a tie the start point is used.
                if (p1.DistanceTo(default(Point3d)) > p2.DistanceTo(default(Point3d)))
                {
                    nearEnd = p2.TransformBy(arc.Ecs);
                    farEnd = p1.TransformBy(arc.Ecs);
                }
                else
                {
                    nearEnd = p1.TransformBy(arc.Ecs);
                    farEnd = p2.TransformBy(arc.Ecs);
                }
                // An arc with ends 300 and 2000 units from the origin is swept from the 300 end;
                // one with ends 600 and 2000 units away is skipped.
                if (nearEnd.DistanceTo(default(Point3d)) > 500.0)
                {
                    return;
                }
                // The profile faces along the chord from nearEnd to farEnd, not along the arc's
                // tangent.
                Vector3d norm = nearEnd.GetVectorTo(farEnd);
                Polyline polyline = new Polyline();
                polyline.SetDatabaseDefaults();
                polyline.AddVertexAt(0, new Point2d(w / 2, 0), 0, 0, 0);
                polyline.AddVertexAt(1, new Point2d(w / 2, h), 0, 0, 0);
                polyline.AddVertexAt(2, new Point2d(-w / 2, h), 0, 0, 0);
                polyline.AddVertexAt(3, new Point2d(-w / 2, 0), 0, 0, 0);
                polyline.Closed = true;
                polyline.Normal = norm;
                Matrix3d mat = Matrix3d.Displacement(nearEnd.GetAsVector());
                try
                {
                    DBObjectCollection dbObjectCollection = new DBObjectCollection();
                    dbObjectCollection.Add(polyline);
                    Region region = Region.CreateFromCurves(dbObjectCollection)[0] as Region;
                    region.TransformBy(mat);

                    Solid3d solid3d = new Solid3d();
                    solid3d.SetDatabaseDefaults();
                    solid3d.ExtrudeAlongPath(region, arc, 0);

                    solid3d.TransformBy(convMatrix.PostMultiplyBy(correctionMatrix));
                    solid3d.Layer = Layer_Handler.GetLayer(HostApplicationServices.WorkingDatabase, this.bagLayer);
                    add_volume_to_ms(solid3d);
                    region.Dispose();
                    dbObjectCollection.Dispose();
                    polyline.Dispose();
                }
                catch (Exception ex)
                {
                    User_Handler.WriteLine(string.Format("{0} has found error : ", this.btr.Name) + ex.Message);
                }
            }
        }

        /// <summary>
        /// Model space was opened read-only in the constructor and is write-enabled only for the
        /// append. AddNewlyCreatedDBObject ties the new solid to the transaction, so it is kept on
        /// commit and dropped if the transaction ends uncommitted.
        /// </summary>
        private void add_volume_to_ms(Solid3d volume)
        {
            this.ms.UpgradeOpen();
            this.ms.AppendEntity(volume);
            this.ms.DowngradeOpen();
            this.tr.AddNewlyCreatedDBObject(volume, true);
        }

        /// <summary>
        /// Coarse key. Each coordinate is truncated to whole tens, keeping its sign and axis, so
        /// points along other axes or mirrored about the origin differ. E.g. (12.7, -3.2, 0) is
        /// keyed as (1, 0, 0). Callers sum the keys of a path's vertices, so order does not matter.
        /// </summary>
        private int hash_point(Point3d p)
        {
            // The int cast runs before the division and both truncate toward zero, so −19.9
            // becomes −19 and then −1.
            int x = (int)p.X / 10;
            int y = (int)p.Y / 10;
            int z = (int)p.Z / 10;
            return (x, y, z).GetHashCode();
        }



        private bool removeDuplicatedVertex(Polyline pline)
        {
            for (int i = pline.NumberOfVertices - 1; i > 0; i--)
            {
                Point3d p1 = pline.GetPoint3dAt(i - 1);
                Point3d p2 = pline.GetPoint3dAt(i);
                if (p1.DistanceTo(p2) < 0.001)
                {
                    if (pline.NumberOfVertices == 2)
                    {
                        return false;
                    }
                    pline.UpgradeOpen();
                    pline.RemoveVertexAt(i);
                    pline.DowngradeOpen();

                }
            }
            return true;
        }


        /// <summary>
        /// Returns a unit vector for any vector of length 0.00001 or more; shorter vectors are
        /// multiplied by 1e10 instead of being normalised.
        /// </summary>
        private Vector3d SafeNormalize(Vector3d vector)
        {
            // Calculate the length of the vector
            double length = vector.Length;

            // Check if the length is close to zero
            if (length < 0.00001)
            {
                // Scale up the tiny vector
                return new Vector3d(vector.X * 1e10, vector.Y * 1e10, vector.Z * 1e10);
            }
            else
            {
                // Normalize the vector
                return vector.GetNormal();
            }
        }
    }
}
