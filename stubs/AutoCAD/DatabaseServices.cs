// STAND-IN: the Autodesk.AutoCAD.DatabaseServices types of AutoCAD's .NET API that the project
// calls, named and shaped as in that API. Plain behaviour: a database keeps its objects by handle,
// a transaction that is aborted (or disposed uncommitted) removes the objects added during it, and
// DxfIn checks the file but reads no geometry. AutoCAD is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
        ForNotify
    }

    public enum DxfCode
    {
        Text = 1
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        private readonly Database database;
        private readonly long handle;

        internal ObjectId(Database database, long handle)
        {
            this.database = database;
            this.handle = handle;
        }

        public static ObjectId Null => new ObjectId();

        public bool IsNull => database == null;
        public Database Database => database;
        public Handle Handle => new Handle(handle);

        [Obsolete("Use Transaction.GetObject instead.")]
        public DBObject Open(OpenMode mode) => database.GetDBObject(handle);
    }

    public class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;

        /// <summary>
        /// Both arguments are ignored: each database starts with a block table holding just model
        /// space, whereas an AutoCAD default drawing also holds paper space.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTable blockTable = new BlockTable();
            BlockTableId = Add(blockTable, ObjectId.Null);
            CurrentSpaceId = blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId CurrentSpaceId { get; }
        public Point3d Ucsorg { get; set; } = Point3d.Origin;
        public Vector3d Ucsxdir { get; set; } = Vector3d.XAxis;
        public Vector3d Ucsydir { get; set; } = Vector3d.YAxis;

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (!objects.ContainsKey(objHandle.Value))
                throw new AcException(ErrorStatus.UnknownHandle);
            return new ObjectId(this, objHandle.Value);
        }

        /// <summary>Checks that the DXF file can be read; the stand-in imports no entities from it.</summary>
        public void DxfIn(string fileName, string logFilename)
        {
            if (!File.Exists(fileName))
                throw new AcException(ErrorStatus.FileNotFound);
            File.ReadAllText(fileName);
        }

        /// <summary>Copies the model space of the source database into a new block of this one.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            BlockTableRecord block = new BlockTableRecord { Name = blockName };
            ObjectId blockId = ((BlockTable)GetDBObject(BlockTableId.Handle.Value)).Add(block);
            foreach (ObjectId id in (BlockTableRecord)dataBase.GetDBObject(dataBase.CurrentSpaceId.Handle.Value))
                block.AppendEntity((Entity)dataBase.GetDBObject(id.Handle.Value).Clone());
            return blockId;
        }

        /// <summary>
        /// Frees nothing and leaves the database usable, unlike AutoCAD, where a disposed database
        /// can no longer be used.
        /// </summary>
        public void Dispose()
        {
        }

        internal ObjectId Add(DBObject obj, ObjectId owner)
        {
            long handle = nextHandle++;
            objects[handle] = obj;
            obj.ObjectId = new ObjectId(this, handle);
            obj.OwnerId = owner;
            return obj.ObjectId;
        }

        internal DBObject GetDBObject(long handle)
        {
            if (!objects.TryGetValue(handle, out DBObject obj))
                throw new AcException(ErrorStatus.UnknownHandle);
            return obj;
        }

        internal long NextHandle => nextHandle;

        /// <summary>Removes every object added since the given handle, and its entry in its owner.</summary>
        internal void RollBack(long firstHandle)
        {
            foreach (long handle in objects.Keys.Where(h => h >= firstHandle).ToList())
                Remove(objects[handle]);
        }

        /// <summary>Removes the object, and its entry in its owner.</summary>
        internal void Remove(DBObject obj)
        {
            objects.Remove(obj.Handle.Value);
            if (!obj.OwnerId.IsNull && objects.TryGetValue(obj.OwnerId.Handle.Value, out DBObject owner))
                owner.RemoveChild(obj.ObjectId);
        }
    }

    public class TransactionManager
    {
        private readonly Database database;

        internal TransactionManager(Database database)
        {
            this.database = database;
        }

        public Transaction StartTransaction() => new Transaction(database);

        /// <summary>
        /// The mode and openErased are ignored, and no open transaction is required, while AutoCAD
        /// throws eNoActiveTransactions when none is open. An erased object is gone from the store,
        /// so asking for it throws UnknownHandle instead of AutoCAD's eWasErased.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => database.GetDBObject(id.Handle.Value);
    }

    public class Transaction : IDisposable
    {
        private readonly Database database;
        private readonly long firstHandle;
        private bool ended;

        internal Transaction(Database database)
        {
            this.database = database;
            firstHandle = database.NextHandle;
        }

        /// <summary>
        /// The mode is ignored, so an object obtained ForRead can be changed without UpgradeOpen;
        /// AutoCAD throws eNotOpenForWrite in that case.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => database.GetDBObject(id.Handle.Value);

        /// <summary>
        /// Does nothing, unlike AutoCAD, where this registration is what lets an abort undo the new
        /// object; here an abort drops by handle number every object added since the transaction
        /// began.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
            ended = true;
        }

        public void Abort()
        {
            if (!ended)
                database.RollBack(firstHandle);
            ended = true;
        }

        public void Dispose()
        {
            Abort();
        }
    }

    public class DBObject : Drawable
    {
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public ObjectId ExtensionDictionary { get; private set; }
        public Handle Handle => ObjectId.Handle;
        public Database Database => ObjectId.Database;

        public void CreateExtensionDictionary()
        {
            if (ExtensionDictionary.IsNull)
                ExtensionDictionary = Database.Add(new DBDictionary(), ObjectId);
        }

        public void UpgradeOpen()
        {
        }

        public void Close()
        {
        }

        /// <summary>Takes the object out of its database.</summary>
        public void Erase()
        {
            Database.Remove(this);
        }

        /// <summary>A copy that belongs to no database.</summary>
        public object Clone()
        {
            DBObject copy = (DBObject)MemberwiseClone();
            copy.ObjectId = copy.OwnerId = copy.ExtensionDictionary = ObjectId.Null;
            return copy;
        }

        internal virtual void RemoveChild(ObjectId id)
        {
            if (ExtensionDictionary.Equals(id))
                ExtensionDictionary = ObjectId.Null;
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d extents)
        {
            AddPoint(extents.MinPoint);
            AddPoint(extents.MaxPoint);
        }

        public void TransformBy(Matrix3d m)
        {
            Point3d min = MinPoint, max = MaxPoint;
            Extents3d result = new Extents3d(min.TransformBy(m), min.TransformBy(m));
            foreach (double x in new[] { min.X, max.X })
                foreach (double y in new[] { min.Y, max.Y })
                    foreach (double z in new[] { min.Z, max.Z })
                        result.AddPoint(new Point3d(x, y, z).TransformBy(m));
            this = result;
        }
    }

    public abstract class Entity : DBObject
    {
        public int ColorIndex { get; set; } = 256;

        public abstract Extents3d GeometricExtents { get; }

        public abstract void TransformBy(Matrix3d transform);
    }

    public class Line : Entity
    {
        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        public override Extents3d GeometricExtents
        {
            get
            {
                Extents3d extents = new Extents3d(StartPoint, StartPoint);
                extents.AddPoint(EndPoint);
                return extents;
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            StartPoint = StartPoint.TransformBy(transform);
            EndPoint = EndPoint.TransformBy(transform);
        }
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            BlockTransform = Matrix3d.Displacement(position.GetAsVector());
        }

        public ObjectId BlockTableRecord { get; }
        public Matrix3d BlockTransform { get; private set; }
        public Point3d Position => Point3d.Origin.TransformBy(BlockTransform);

        /// <summary>The transformed extents of the block's entities; an empty block has none.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                Entity[] entities = ((BlockTableRecord)BlockTableRecord.Database.GetDBObject(BlockTableRecord.Handle.Value))
                    .Select(id => (Entity)id.Database.GetDBObject(id.Handle.Value)).ToArray();
                if (entities.Length == 0)
                    throw new AcException(ErrorStatus.NullExtents);
                Extents3d extents = entities[0].GeometricExtents;
                foreach (Entity entity in entities)
                    extents.AddExtents(entity.GeometricExtents);
                extents.TransformBy(BlockTransform);
                return extents;
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            BlockTransform = transform * BlockTransform;
        }
    }

    public class BlockTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly Dictionary<string, ObjectId> records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string key) => records.ContainsKey(key);

        public ObjectId this[string key] => records.TryGetValue(key, out ObjectId id) ? id : throw new AcException(ErrorStatus.KeyNotFound);

        /// <summary>
        /// A name already in the table is silently mapped to the new record, where AutoCAD throws
        /// eDuplicateRecordName.
        /// </summary>
        public ObjectId Add(BlockTableRecord value)
        {
            ObjectId id = Database.Add(value, ObjectId);
            records[value.Name] = id;
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => records.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void RemoveChild(ObjectId id)
        {
            foreach (string key in records.Where(r => r.Value.Equals(id)).Select(r => r.Key).ToList())
                records.Remove(key);
            base.RemoveChild(id);
        }
    }

    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<ObjectId> entities = new List<ObjectId>();

        public string Name { get; set; } = string.Empty;

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = Database.Add(entity, ObjectId);
            entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void RemoveChild(ObjectId id)
        {
            entities.Remove(id);
            base.RemoveChild(id);
        }
    }

    public class DBDictionary : DBObject
    {
        private readonly Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName) => entries.ContainsKey(entryName);

        public ObjectId GetAt(string entryName) => entries.TryGetValue(entryName, out ObjectId id) ? id : throw new AcException(ErrorStatus.KeyNotFound);

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            ObjectId id = Database.Add(newValue, ObjectId);
            entries[searchKey] = id;
            return id;
        }

        internal override void RemoveChild(ObjectId id)
        {
            foreach (string key in entries.Where(e => e.Value.Equals(id)).Select(e => e.Key).ToList())
                entries.Remove(key);
            base.RemoveChild(id);
        }
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.values = values.ToList();
        }

        public TypedValue[] AsArray() => values.ToArray();

        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }
}
