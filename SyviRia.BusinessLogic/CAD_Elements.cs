/*
 * Wraps AHU parts and connections with a placement in the CAD drawing (position, direction,
 * normal) and links them to MagiCAD parts through MagiComUtils, keyed by each object's
 * ACAD_Handle. A connection's world placement is rebuilt from its main-part coordinates by the
 * owning part's transformation matrix. Magi_Part reads attributes from the drawing and creates a
 * custom object with one connection stub per distinct connection SystemID, then bundles them into
 * a product package. It can also jig that package to a new spot. Connection system IDs are matched
 * through the EWA system type derived from each connection's SystemType text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Runtime.Serialization;
using Welvidor.CADAHU;
using Welvidor.ACADUtils;
using Welvidor.Utils;
using Welvidor.Ext.Extensions;


namespace SyviRia.BusinessLogic
{
	/// <summary>
	/// Only ACAD_Handle carries DataMember here, so Selected and the placement fields are not
	/// written by the data contract serializer.
	/// </summary>
	[DataContract]
	public class ACAD_Part : AHU_Part
	{
        public bool Selected { get; set; }
		public Point3D    Position  = new Point3D(0.0, 0.0, 0.0);
		public Vector3D   Direction = new Vector3D(1.0, 0.0, 0.0);
		public Vector3D   Normal    = new Vector3D(0.0, 0.0, 1.0);
		
        [DataMember]
		public string     ACAD_Handle = string.Empty;
		
        public ACAD_Part() { Selected = false; }
		
		/// <summary>
		/// Used by Magi_Part to carry connection points from the main part's coordinate system into
		/// world coordinates in UpdateWCS.
		/// </summary>
		public Matrix3D GetTransformationMatrix()
		{
			return ACADUtils.GetTransformationMatrix(Position, Direction, Normal);
		}

	}


	[DataContract]
	public class ACAD_AHU_Connection : AHU_Connection
	{
		public Point3D Position = new Point3D(0.0, 0.0, 0.0);
		public Vector3D Direction = new Vector3D(1.0, 0.0, 0.0);
		public Vector3D Normal = new Vector3D(0.0, 0.0, 1.0);

        [DataMember]
		public string ACAD_Handle = string.Empty;

		public ACAD_AHU_Connection() : base() {}

		public ACAD_AHU_Connection(string id) 
			: base (id) {}

		public ACAD_AHU_Connection(string id, string system_type, double dim1, double dim2, Point3D pos_mp, Vector3D dir_mp, Vector3D nor_mp, string connection_type) 
			: base(id, system_type, dim1, dim2, pos_mp, dir_mp, nor_mp, connection_type) {}

		/// <summary>
		/// Rebuilds the world placement from the PositionInMainPartCS, DirectionInMainPartCS and
		/// NormalInMainPartCS values by applying m to each.
		/// </summary>
		public void UpdateWCS(Matrix3D m, bool transformUCS)
		{
			 Position = m.Transform(PositionInMainPartCS);
			 Direction = m.Transform(DirectionInMainPartCS);
			 Normal = m.Transform(NormalInMainPartCS);

			 // When true, all three values computed just above are replaced: each main-part value
			 // first goes through the UCS transform and only then through m.
			 if(transformUCS )
			 {
				 Position = m.Transform(ACADUtils.TransformByUCS(PositionInMainPartCS));
				 Direction = m.Transform(ACADUtils.TransformByUCS(DirectionInMainPartCS));
				 Normal = m.Transform(ACADUtils.TransformByUCS(NormalInMainPartCS));
			 }
		}
	}


	[DataContract]
	public class MagiCAD_AHU_Connection : 
        ACAD_AHU_Connection, IMagiCAD_ConnectionStub_Connection
	{
		[DataMember]
		public string SystemID { get; set; }

		public MagiCAD_AHU_Connection() : base() 
		{this.SystemID = string.Empty;}

		public MagiCAD_AHU_Connection(string id, string system_type, double dim1, double dim2, Point3D pos_mp, Vector3D dir_mp, Vector3D nor_mp, string connection_type) 
			: base(id, system_type, dim1, dim2, pos_mp, dir_mp, nor_mp, connection_type) {}
        Point3D IMagiCAD_ConnectionStub_Connection.Position { get { return this.Position; } }
        Vector3D IMagiCAD_ConnectionStub_Connection.Direction { get { return this.Direction; } }
        Vector3D IMagiCAD_ConnectionStub_Connection.Normal { get { return this.Normal; } }
        /// <summary>
        /// Exposed to MagiCAD as an int: round when IsCircular() holds, otherwise rectangular.
        /// </summary>
        public int ShapeID 
        {
            get 
            {
                return this.IsCircular() ? (int)MagiDefines.ConnectorShapeType.e_ConnectorShapeType_Round :
                                           (int)MagiDefines.ConnectorShapeType.e_ConnectorShapeType_Rectangular;
            } 
        }
        public MagiDefines.EWA_SystemType GetSystemTypeEWA()
        {
            // This is a case-insensitive substring match, and the first match wins. For example,
            // "Supply/Exhaust" yields EWA_SUBSYSTEMTYPE_SUPPLY, so the order of these checks matters.
            string type = base.SystemType.ToLowerInvariant();
            if(type.Contains("supply")) return MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_SUPPLY;
            if(type.Contains("exhaust")) return MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXHAUST;
            if(type.Contains("extract")) return MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_EXTRACT;
            if(type.Contains("outdoor")) return MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_OUTDOOR;

            // Also reached when SystemType is empty or names none of the four keywords.
            return MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE;
        }
        /// <summary>
        /// Does nothing unless the handle is a real drawing handle. Error logging is switched off
        /// while optional attributes are probed and put back to its previous value at the end.
        /// </summary>
        public void LoadMagiCADAttributes()
		{
			if(!AcadHandlesList.IsRealAcadHandle(this.ACAD_Handle)) return;
			MagiComUtils mCUtils = MagiComUtils.GetMagiComUtilsInstance();

			this.SystemID = mCUtils.GetPartAttribute<string>(this.ACAD_Handle, "/part/system/id");

            var logErrors = mCUtils.LogErrors;

			mCUtils.LogErrors = false;
			double val = 0.0;
			// For an untyped fitting the flow comes from the first real connected part with a
			// nonzero sizing flow. Each lookup's exceptions are swallowed so one part without the
			// attribute doesn't stop the search. For example, if connected parts give 0.0 then
			// 250.0, Qv_set_ls becomes 250.
			if(mCUtils.IsPartOfType(this.ACAD_Handle, "EWAPART_UNTYPEDFITTING"))
			{
				AcadHandlesList allConnectedParts  = mCUtils.GetAllConnectedParts(this.ACAD_Handle, true);
				foreach (string item in allConnectedParts)
				{
					if(AcadHandlesList.IsRealAcadHandle(item) )
					{
						try
						{
							val = mCUtils.GetPartAttribute<double>(item, "/Part/qv_SizingFlow/ls", 0.0);
							if( val != 0.0) break;
						}
						catch{}
					}
				}
			}
			// Zero means no flow was found, and it always stays zero for parts that aren't untyped
			// fittings. In that case the existing Qv_set_ls is kept.
			if(val != 0.0) base.Qv_set_ls = val;
			// Pressure is read from this connection's own handle; a zero result leaves dp_set_Pa
			// unchanged.
			val = mCUtils.GetPartAttribute<double>(this.ACAD_Handle, "/Part/p_SizingFlow/Pa", 0.0);
			if(val != 0.0) base.dp_set_Pa = val;

			mCUtils.LogErrors = logErrors;
		}
        double IMagiCAD_ConnectionStub_Connection.Diameter { get { return base.Diameter; } }
        double IMagiCAD_ConnectionStub_Connection.Width { get { return base.Width; } }
        double IMagiCAD_ConnectionStub_Connection.Height { get { return base.Height; } }
	}


	/// <summary>
	/// The known-types method tells the serializer which concrete part and connection classes may
	/// appear, for instance MagiCAD_AHU_Connection objects inside Connections.
	/// </summary>
	[DataContract]
	[KnownType("GetKnownTypes_Magi_Part")]
	public class Magi_Part : ACAD_Part
	{
		public bool IsComponent { get; set; }
		public static System.Type[] GetKnownTypes_Magi_Part()
		{
			return new System.Type[] 
			{
				typeof(ACAD_Part),
				typeof(Magi_Part), 
				typeof(ACAD_AHU_Connection), 
				typeof(MagiCAD_AHU_Connection)
			};
		}
		[DataMember]
		public string SystemID = string.Empty;
		/// <summary>
		/// SetMagiCADSystem compares against this value to decide whether the part's own SystemID
		/// is replaced.
		/// </summary>
		public MagiDefines.EWA_SystemType SystemTypeID = MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE;
		public string TypeDefine = string.Empty;
		public string UserCode = string.Empty;
        // ACAD Block name for this part if the part type is CUSTOM_OBJECT
		public string CustomPartGeometry_ACAD_BlockName = string.Empty;
        public string MagiPartType = "";

		public Magi_Part(): base() { }

		/// <summary>
		/// A NONE system type matches any part.
		/// </summary>
		public bool HasMagiCADSystem(MagiDefines.EWA_SystemType System_EWA_Type_ID)
		{
			if(System_EWA_Type_ID == MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE ) return true;
			// Connections that aren't MagiCAD_AHU_Connection are skipped; the first match ends the
			// search.
			foreach (AHU_Connection connection in this.Connections)
			{
				MagiCAD_AHU_Connection mcon = connection as MagiCAD_AHU_Connection;
				if(mcon == null) continue;
				if(mcon.GetSystemTypeEWA() == System_EWA_Type_ID ) 
					return true;
			}
			return false;
		}


		/// <summary>
		/// With NONE, this returns the part's own SystemID. It returns null when no connection
		/// has the requested type.
		/// </summary>
		public string GetMagiCADSystem(MagiDefines.EWA_SystemType System_EWA_Type_ID)
		{
			if(System_EWA_Type_ID == MagiDefines.EWA_SystemType.EWA_SUBSYSTEMTYPE_NONE ) return this.SystemID;
			foreach (AHU_Connection connection in this.Connections)
			{
				MagiCAD_AHU_Connection mcon = connection as MagiCAD_AHU_Connection;
				if(mcon == null) continue;
				// If several connections share the type, the first one's SystemID is returned.
				if(mcon.GetSystemTypeEWA() == System_EWA_Type_ID ) 
					return mcon.SystemID;
			}
			return null;
		}


		/// <summary>
		/// Every MagiCAD connection whose derived type equals the argument gets the new SystemID.
		/// The part's own SystemID changes only when its SystemTypeID matches too.
		/// </summary>
		public void SetMagiCADSystem(MagiDefines.EWA_SystemType System_EWA_Type_ID, string SystemID)
		{
			if(this.SystemTypeID == System_EWA_Type_ID) this.SystemID = SystemID;
			foreach (AHU_Connection connection in this.Connections)
			{
				MagiCAD_AHU_Connection mcon = connection as MagiCAD_AHU_Connection;
				if(mcon == null) continue;
				if(mcon.GetSystemTypeEWA() == System_EWA_Type_ID ) 
					mcon.SystemID = SystemID;
			}
		}
		/// <summary>
		/// Takes the first connection's SystemType, or "supply" when the part has no connections.
		/// </summary>
		public string GetComponentSystemType()
		{
			if(Connections.Count > 0) return Connections[0].SystemType;
			return "supply";
		}
		/// <summary>
		/// Overwrites the placement, SystemID and UserCode from the drawing, then lets each MagiCAD
		/// connection load its own attributes.
		/// </summary>
		public void LoadMagiCADAttributes()
		{
			if(!AcadHandlesList.IsRealAcadHandle(this.ACAD_Handle)) return;

			MagiComUtils mCUtils = MagiComUtils.GetMagiComUtilsInstance();

			this.Position = mCUtils.GetPartAttribute<Point3D>(this.ACAD_Handle, "/part/position/wcs");
			this.Direction = mCUtils.GetPartAttribute<Vector3D>(this.ACAD_Handle, "/part/direction/wcs");
			this.Normal = mCUtils.GetPartAttribute<Vector3D>(this.ACAD_Handle, "/part/normal/wcs");
			this.SystemID = mCUtils.GetPartAttribute<string>(this.ACAD_Handle, "/part/system/id");
			this.UserCode = mCUtils.GetPartAttribute<string>(this.ACAD_Handle, "/part/usercode");

			foreach (AHU_Connection connection in this.Connections)
			{
				MagiCAD_AHU_Connection mcon = connection as MagiCAD_AHU_Connection;
				if(mcon == null) continue;
				mcon.LoadMagiCADAttributes();
			}
		}


		/// <summary>
		/// The block's extents are applied only when a block name is set and its extents could be
		/// read. The method always returns true.
		/// </summary>
		private bool SetGeometryForTheCustomObject()
		{
			MagiComUtils mCUtils = MagiComUtils.GetMagiComUtilsInstance();
			Point3D 
				ext0 = new Point3D(),
				ext1 = new Point3D();

			bool gotExt = false;

			if(!string.IsNullOrEmpty(this.CustomPartGeometry_ACAD_BlockName))
			{
				mCUtils.SetGeometryForCustomObject_ACAD_Block(this.ACAD_Handle, this.CustomPartGeometry_ACAD_BlockName);
				gotExt = ACADUtils.GetBlockExtentsBlockByName(this.CustomPartGeometry_ACAD_BlockName, ref ext0, ref ext1);
			}
			if(gotExt) mCUtils.SetPartCustomExtents(this.ACAD_Handle, ext0, ext1);

			return true;
		}
		/// <summary>
		/// The part must be created first, because each stub is attached to its handle and the
		/// final package groups the stubs under it. Position, direction and normal are passed
		/// through the UCS transform.
		/// </summary>
		public bool CreateCustomObjectWithConnections()
		{
			MagiComUtils mCUtils = MagiComUtils.GetMagiComUtilsInstance();
			AcadHandlesList magiPartsList = new AcadHandlesList();

			this.ACAD_Handle = mCUtils.CreateCustomObject(
					this.SystemID, 
					ACADUtils.TransformByUCS(this.Position),
					ACADUtils.TransformByUCS(this.Direction),
					ACADUtils.TransformByUCS(this.Normal),
					this.MagiPartType,
					this.ProductCode,
					"0");
			
			if(!AcadHandlesList.IsRealAcadHandle(this.ACAD_Handle)) return false;
			
			if(!SetGeometryForTheCustomObject()) return false;
			Matrix3D m = GetTransformationMatrix();
			Dictionary<string, List<MagiCAD_AHU_Connection>> systemDictionary = new Dictionary<string, List<MagiCAD_AHU_Connection>>();
			// The foreach cast expects every connection to be a MagiCAD_AHU_Connection and throws
			// on any other type.
			foreach (MagiCAD_AHU_Connection con in Connections)
			{
				con.UpdateWCS(m,true);
				// Groups connections by SystemID. For example, IDs "5", "5", "7" give two groups:
				// the "5" group has two members and gets an "NBranch" stub, and "7" gets a "Fan"
				// stub.
				if(!systemDictionary.ContainsKey(con.SystemID))
				{
					systemDictionary[con.SystemID] = new List<MagiCAD_AHU_Connection>() {con};
				}
				else systemDictionary[con.SystemID].Add(con);
			}

			foreach (var kp in systemDictionary)
			{
                int systemId = 0;
                // Components use the part's SystemID for every stub; other parts use the group's
                // ID. int.Parse throws if the ID is not numeric.
                if(this.IsComponent) systemId = int.Parse(this.SystemID);
                else systemId = int.Parse(kp.Value[0].SystemID);
                // Pressure and sound values are taken from the group's first connection only.
                string hdl = mCUtils.CreateConnectionStub(
                    kp.Value.Count > 1 ? "NBranch" : "Fan", // shapeid
					this.ACAD_Handle, //partacadhandle
                    systemId, 
                    -1, 
                    "", 
                    0.0, 
                    kp.Value[0].dp_set_Pa,
                    0.0, 
                    0.0, 
                    0.0,
                    kp.Value[0].SoundGeneration_dB, 
                    kp.Value[0].SoundAttenuation_dB, 
                    kp.Value.ConvertCollectionToCollectionOf<MagiCAD_AHU_Connection, IMagiCAD_ConnectionStub_Connection>());
				magiPartsList.Add(hdl);

				// All connections in the group now point at the stub's handle. That is the handle
				// their own LoadMagiCADAttributes reads from.
				foreach (var item in kp.Value)
					item.ACAD_Handle = hdl;

			}


			mCUtils.CreateProductPackage(this.ACAD_Handle, magiPartsList, "All", "Hide", "Main", "");

			// Success depends only on the part's handle; stub handles are not checked.
			return AcadHandlesList.IsRealAcadHandle(this.ACAD_Handle);
		}

		/// <summary>
		/// Lets the user drag the part together with its package members. Only the new X and Y are
		/// kept, because the original Z is restored afterwards. The connections are then re-placed
		/// to match.
		/// </summary>
		public bool Move()
		{
			MagiComUtils mCUtils = MagiComUtils.GetMagiComUtilsInstance();
			double z = this.Position.Z;

			AcadHandlesList pkg = mCUtils.GetPackagePartList(this.ACAD_Handle);
			pkg.Add(this.ACAD_Handle);

			this.Position = mCUtils.GetPartAttribute<Point3D>(this.ACAD_Handle, "/part/position/wcs");

			// Any result other than Success erases the part and all its package members, and Move
			// returns false.
			var jigResult = JigglerUtils.Jigg(pkg, this.Position);
			if(jigResult != JigglerUtils.JigglingResult.Success)
			{
				mCUtils.ErasePart(pkg);
				return false;
			}

			// Reloads the placement from the drawing, so Position reflects where the jig left the
			// part.
			this.LoadMagiCADAttributes();

			// Shifts the part back to its remembered height. For example, with Z at 3000 and the
			// jig ending at (10, 20, 0), the part goes to (10, 20, 3000).
			mCUtils.MovePart(
				new AcadHandlesList(this.ACAD_Handle),
				this.Position, 
				this.Direction,
				this.Normal,
				new Point3D(this.Position.X, this.Position.Y, z),
				this.Direction,
				this.Normal
				);
			// Position is a field, so its Z can be assigned in place to match the move just made.
			this.Position.Z = z;
			Matrix3D m = GetTransformationMatrix();
			foreach (MagiCAD_AHU_Connection con in this.Connections)
			{
				con.UpdateWCS(m, true);
			}
			return true;
		}
	    /// <summary>
	    /// The base implementation always throws, so a derived class has to override this for
	    /// installing to work.
	    /// </summary>
	    public virtual bool Install()
	    {
	        throw new Welvidor.Utils.ApplicationException("Not implemented");
	    }
	}
}
