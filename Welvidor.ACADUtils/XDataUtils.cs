/*
 * Stores and reads text on a drawing object by handle, in an xrecord kept under an application
 * dictionary inside the object's extension dictionary. SetXrecord creates whichever dictionaries
 * are missing and splits the text into pieces of at most TextPieceLength characters, one text
 * value each. GetXrecord walks the same path, returns empty at the first missing level, and joins
 * the pieces again.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Welvidor.ACADUtils
{
    /// <summary>
    /// Text kept on a drawing object: its extension dictionary holds a dictionary per application
    /// and in it an xrecord per variable.
    /// </summary>
    public static class XDataUtils
    {
        /// <summary>Long text is kept in pieces of this many characters.</summary>
        private const int TextPieceLength = 255;

        /// <summary>The stored text, or "" when the object holds none.</summary>
        public static string GetXrecord(string handle, string applicationName, string variableName)
        {
            using (Transaction tr = Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
            {
                DBObject obj = tr.GetObject(ACADUtils.GetObjectId(handle), OpenMode.ForRead);
                // An object that was never written to has no extension dictionary, so there is
                // nothing to open.
                if (obj.ExtensionDictionary.IsNull)
                    return string.Empty;
                DBDictionary extension = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForRead);
                if (!extension.Contains(applicationName))
                    return string.Empty;
                DBDictionary application = (DBDictionary)tr.GetObject(extension.GetAt(applicationName), OpenMode.ForRead);
                if (!application.Contains(variableName))
                    return string.Empty;
                Xrecord record = (Xrecord)tr.GetObject(application.GetAt(variableName), OpenMode.ForRead);
                // Values that are not strings give null, which Concat treats as empty, so only the
                // text pieces are joined.
                return string.Concat(record.Data.AsArray().Select(value => value.Value as string));
            }
        }

        /// <summary>Stores the text, replacing what the object held under the same names.</summary>
        public static void SetXrecord(string handle, string applicationName, string variableName, string text)
        {
            using (Transaction tr = Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
            {
                DBObject obj = tr.GetObject(ACADUtils.GetObjectId(handle), OpenMode.ForWrite);
                // The object must be open for write for an extension dictionary to be created on
                // it.
                if (obj.ExtensionDictionary.IsNull)
                    obj.CreateExtensionDictionary();
                DBDictionary extension = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForWrite);

                DBDictionary application;
                if (extension.Contains(applicationName))
                {
                    application = (DBDictionary)tr.GetObject(extension.GetAt(applicationName), OpenMode.ForWrite);
                }
                else
                {
                    application = new DBDictionary();
                    extension.SetAt(applicationName, application);
                    // A new dictionary has to be registered with the transaction so that it is
                    // kept when the transaction commits.
                    tr.AddNewlyCreatedDBObject(application, true);
                }

                Xrecord record = new Xrecord();
                // Ceiling division: 600 characters give (600 + 254) / 255 = 3 pieces of 255, 255
                // and 90, while an empty text gives no pieces.
                record.Data = new ResultBuffer(Enumerable.Range(0, (text.Length + TextPieceLength - 1) / TextPieceLength)
                    .Select(i => new TypedValue((int)DxfCode.Text, text.Substring(i * TextPieceLength, System.Math.Min(TextPieceLength, text.Length - i * TextPieceLength))))
                    .ToArray());
                // SetAt under an existing name replaces that entry, which is how earlier text is
                // overwritten.
                application.SetAt(variableName, record);
                tr.AddNewlyCreatedDBObject(record, true);
                // Without Commit the transaction is aborted when it is disposed, and nothing is
                // stored.
                tr.Commit();
            }
        }
    }
}
