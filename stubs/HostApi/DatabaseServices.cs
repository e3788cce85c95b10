// Stand-in for the host CAD program's database API (Autodesk.AutoCAD.DatabaseServices): a drawing's
// objects in memory, read from and saved to the stand-in's text drawings (see Drawing.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using HostStub;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum FileOpenMode { OpenForReadAndAllShare }

    public struct Handle
    {
        internal long Value;
        public override string ToString() { return Value.ToString("X"); }
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal DBObject Object;
        public bool IsErased { get { return Object != null && Object.IsErased; } }
        public Handle Handle { get { return Object == null ? default(Handle) : Object.Handle; } }
        public bool Equals(ObjectId other) { return ReferenceEquals(Object, other.Object); }
        public override bool Equals(object obj) { return obj is ObjectId o && Equals(o); }
        public override int GetHashCode() { return Object == null ? 0 : Object.GetHashCode(); }
        public override string ToString() { return "(" + Handle + ")"; }
    }

    public sealed class ObjectIdCollection : IEnumerable<ObjectId>
    {
        readonly List<ObjectId> _ids = new List<ObjectId>();
        public int Count { get { return _ids.Count; } }
        public ObjectId this[int index] { get { return _ids[index]; } }
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public IEnumerator<ObjectId> GetEnumerator() { return _ids.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract class DBObject
    {
        internal Handle Handle;
        internal bool Erased, PendingErase;
        internal Transaction OpenedIn;
        public Database Database { get; internal set; }
        public ObjectId ObjectId { get { return new ObjectId { Object = this }; } }
        public bool IsErased { get { return Erased; } }

        /// <summary>Inside a transaction the erase takes effect when it commits.</summary>
        public void Erase()
        {
            if (OpenedIn == null) Erased = true;
            else PendingErase = true;
        }
    }

    public abstract class Entity : DBObject { }

    /// <summary>The host's own surface entity, beside the civil one of the same name.</summary>
    public class Surface : Entity { }

    public class Transaction : IDisposable
    {
        readonly List<DBObject> _opened = new List<DBObject>();
        bool _done;

        public DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false, false); }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayers)
        {
            // Throws InvalidOperationException here, whereas the host throws its own runtime
            // exception with the eWasErased status.
            if (id.Object == null || id.IsErased && !openErased) throw new InvalidOperationException("eWasErased " + id);
            if (mode == OpenMode.ForWrite) { id.Object.OpenedIn = this; _opened.Add(id.Object); }
            return id.Object;
        }

        public void Commit()
        {
            foreach (var o in _opened) if (o.PendingErase) o.Erased = true;
            Dispose();
        }

        /// <summary>
        /// Only pending erases are dropped, and other changes made to opened objects stay. In the
        /// host, disposing an uncommitted transaction aborts it and undoes them.
        /// </summary>
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            foreach (var o in _opened) { o.PendingErase = false; o.OpenedIn = null; }
        }
    }

    public sealed class OpenCloseTransaction : Transaction { }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction() { return new Transaction(); }
        public OpenCloseTransaction StartOpenCloseTransaction() { return new OpenCloseTransaction(); }
    }

    public sealed class DatabaseIOEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
    }

    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public sealed class Database : IDisposable
    {
        internal readonly List<DBObject> Objects = new List<DBObject>();
        /// <summary>The drawing's shortcut-project association (empty: none).</summary>
        internal string ProjectId = "";
        long _nextHandle = 0x100;

        /// <summary>
        /// Both flags are ignored, so the database always starts empty; the host builds its default
        /// tables when buildDefaultDrawing is true.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument) { }

        public string Filename { get; internal set; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public event DatabaseIOEventHandler SaveComplete;

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            Drawing.Read(this, fileName);
            Filename = fileName;
        }

        public void CloseInput(bool closeFile) { }

        internal T Add<T>(T o) where T : DBObject
        {
            o.Database = this;
            o.Handle = new Handle { Value = _nextHandle++ };
            Objects.Add(o);
            return o;
        }

        internal void RaiseSaveComplete(string fileName)
        {
            SaveComplete?.Invoke(this, new DatabaseIOEventArgs { FileName = fileName });
        }

        public void Dispose() { }
    }

    public static class HostApplicationServices
    {
        static Database _working;

        /// <summary>The active drawing's database unless a caller set another one.</summary>
        public static Database WorkingDatabase
        {
            get { return _working ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database; }
            set { _working = value; }
        }
    }
}

// LinkEntry.cs imports this namespace; nothing in it is called.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
    }
}
