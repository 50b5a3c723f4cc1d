/*
 * Runs the plug-in from a console and reports each step on standard output. One ACADCommands
 * instance is initialised, serves each matching command-line argument in order, and is terminated
 * at the end. The exit code is 0 whenever Main returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using SyviRia.ACADApplication;
using SyviRia.BusinessLogic;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SyviRia.Example
{
    /// <summary>
    /// Does what AutoCAD does with the plug-in, on the stand-in's open drawing: creates the
    /// extension application and initialises it, runs the commands named on the command line
    /// through their [CommandMethod], and terminates it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("Drawing open: " + (CoreApplication.DocumentManager.MdiActiveDocument != null));

            IExtensionApplication application = (IExtensionApplication)Activator.CreateInstance(typeof(ACADCommands));
            application.Initialize();
            string menu = AcadApplication.LoadedPartialMenus.FirstOrDefault();
            Console.WriteLine(menu != null ? "Menu loaded: " + menu : "Menu not loaded");

            foreach (string command in args)
            {
                // Only public methods are searched, the argument must equal the GlobalName
                // exactly, case included, and the first match wins.
                MethodInfo method = typeof(ACADCommands).GetMethods()
                    .FirstOrDefault(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == command);
                if (method == null)
                {
                    Console.WriteLine(command + ": unknown command");
                    continue;
                }
                try
                {
                    method.Invoke(application, null);
                    Console.WriteLine(command + ": ended");
                }
                catch (TargetInvocationException e)
                {
                    // Invoke wraps an exception thrown by the command, so the inner one is
                    // reported and the loop goes on; any other exception ends Main.
                    Console.WriteLine(command + ": unhandled exception " + e.InnerException.GetType().FullName + ": " + e.InnerException.Message);
                }
            }

            application.Terminate();
            // Only files directly in the folder are counted, and GetFiles throws if the folder
            // does not exist.
            Console.WriteLine("Temp folder cleared: " + (Directory.GetFiles(AppConstants.GetApplicationTempFilePath("")).Length == 0));
            return 0;
        }
    }
}
