// STAND-IN: the Autodesk.AutoCAD.Runtime, ApplicationServices and Colors types of AutoCAD's .NET
// API that the project calls, named and shaped as in that API. One drawing is open; AutoCAD
// itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public enum ErrorStatus
    {
        FileNotFound,
        KeyNotFound,
        UnknownHandle,
        NullExtents
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base("e" + errorStatus)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document()
        {
        }

        public Database Database { get; } = new Database(true, false);
        public Editor Editor { get; } = new Editor();
        public Autodesk.AutoCAD.DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;
        public Autodesk.AutoCAD.GraphicsSystem.Manager GraphicsManager { get; } = new Autodesk.AutoCAD.GraphicsSystem.Manager();
    }

    public class DocumentCollection
    {
        internal DocumentCollection()
        {
        }

        public Document MdiActiveDocument { get; } = new Document();
    }

    /// <summary>
    /// AcMgd's application: the partial menus (CUIX files) loaded into the main menu.
    /// </summary>
    public static class Application
    {
        private static readonly List<string> partialMenus = new List<string>();

        public static void LoadPartialMenu(string fileName)
        {
            if (!File.Exists(fileName))
                throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.FileNotFound);
            partialMenus.Add(fileName);
        }

        public static void UnloadPartialMenu(string fileName)
        {
            partialMenus.Remove(fileName);
        }

        /// <summary>
        /// Not in AutoCAD's API: the stand-in's list of loaded menus, which AutoCAD shows in its
        /// menu bar instead.
        /// </summary>
        public static IReadOnlyList<string> LoadedPartialMenus => partialMenus;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>The AutoCAD release the stand-in answers for (AutoCAD 2021).</summary>
        public static Version Version { get; } = new Version(24, 0);
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public static class EntityColor
    {
        /// <summary>
        /// The AutoCAD Color Index whose palette colour is nearest to the RGB value. The palette
        /// is built as AutoCAD lays it out: nine standard colours, 24 hues of ten shades (even
        /// indices saturated, odd ones pastel) and six greys.
        /// </summary>
        public static short LookUpAci(byte red, byte green, byte blue)
        {
            short best = 1;
            double bestDistance = double.MaxValue;
            for (short aci = 1; aci < 256; aci++)
            {
                double[] c = PaletteColor(aci);
                double distance = Math.Pow(c[0] - red, 2) + Math.Pow(c[1] - green, 2) + Math.Pow(c[2] - blue, 2);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = aci;
                }
            }
            return best;
        }

        private static readonly double[][] standardColors =
        {
            new double[] { 255, 0, 0 }, new double[] { 255, 255, 0 }, new double[] { 0, 255, 0 },
            new double[] { 0, 255, 255 }, new double[] { 0, 0, 255 }, new double[] { 255, 0, 255 },
            new double[] { 255, 255, 255 }, new double[] { 128, 128, 128 }, new double[] { 192, 192, 192 }
        };

        private static double[] PaletteColor(int aci)
        {
            if (aci < 10)
                return standardColors[aci - 1];
            if (aci >= 250)
            {
                double grey = 51 + (aci - 250) * 40.8;
                return new double[] { grey, grey, grey };
            }
            double hue = (aci - 10) / 10 * 15.0;
            int shade = (aci - 10) % 10;
            double value = new[] { 1.0, 0.65, 0.5, 0.3, 0.15 }[shade / 2];
            double saturation = shade % 2 == 0 ? 1.0 : 0.5;
            double[] rgb = new double[3];
            for (int i = 0; i < 3; i++)
            {
                // Hue to RGB: red at 0 degrees, green at 120, blue at 240.
                double k = (5 - 2 * i + hue / 60) % 6;
                double channel = 1 - Math.Max(0, Math.Min(1, Math.Min(k, 4 - k)));
                rgb[i] = 255 * value * (1 - saturation * (1 - channel));
            }
            return rgb;
        }
    }
}
