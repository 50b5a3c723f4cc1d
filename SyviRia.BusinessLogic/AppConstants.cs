using System;
using System.IO;
using Welvidor.Utils;

namespace SyviRia.BusinessLogic
{
    public static class AppConstants
    {
        /// <summary>
        /// Name of the manufacturer.
        /// </summary>
        public const string Manufacturer = "IV Produkt";

        /// <summary>
        /// Name of the application.
        /// </summary>
        public const string ApplicationName = "IV Produkt MagiCAD plugin";

        /// <summary>
        /// AutoCAD XData application naming parameter.
        /// </summary>
        public const string XDataApplicationName = "SyviRia";

        /// <summary>
        /// AutoCAD XData variable naming parameter.
        /// </summary>
        public const string XDataVariableName = "SyviRiaData";

        /// <summary>
        /// MagiCAD custom part type naming parameter.
        /// </summary>
        public const string MagiCAD_CustomPartType = "SyviRia";

        /// <summary>
        /// Application CUIX file name.
        /// </summary>
        public const string Application_CUIX_Filename = "SyviRiaMagi.cuix";

        /// <summary>
        /// AutoCAD default layer "0".
        /// </summary>
        public const string AutoCAD_DefaultLayer = "0";

        /// <summary>
        /// Registry path for application settings.
        /// </summary>
        public const string RegistrySettings = @"Software\IV Produkt\General\Settings";

        /// <summary>
        /// Installation height in millimeters
        /// </summary>
        public const string InstallationHeight_mm = "0";

        /// <summary>
        /// AutoCAD command names.
        /// </summary>
        public const string ACAD_Command_ImportProduct = @"IVPR_IMPORT_PRODUCT";
        public const string ACAD_Command_ImportComponent = @"IVPR_IMPORT_COMPONENT";

        public const string ACAD_Command_ViewData = @"IVPR_VIEW_DATA";

        /// <summary>
        /// Returns the formatted application name and version number.
        /// </summary>
        /// <returns>Application name and version as string.</returns>
        public static string GetApplicationNameVersion()
        {
            Version version = InstallationInfo.GetInstance().GetApplicationVersion();
            return String.Format("{0} {1}.{2}.{3}", ApplicationName, version.Major, version.Minor, version.Build);
        }

        /// <summary>
        /// Returns the formatted application version number.
        /// </summary>
        public static string GetApplicationVersion()
        {
            Version version = InstallationInfo.GetInstance().GetApplicationVersion();
            // Same format without the name, for example "1.2.3". This value is sent with usage
            // statistics.
            return String.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }

        public static string GetApplicationLocalDataFilePath(string filename)
        {
            String strPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Data lives in a folder named after the application. Creation errors are caught, so
            // the returned path may not exist.
            strPath = strPath + @"\" + ApplicationName;
            try
            {
                if (!Directory.Exists(strPath))
                    Directory.CreateDirectory(strPath);
            }
            catch (Exception e)
            {
                new Welvidor.Utils.ApplicationException(e.Message);
            }
            // With a null or empty filename, the folder path itself is returned.
            if (filename != null && filename != "")
            {
                strPath = strPath + @"\" + filename;
            }
            return strPath;
        }

        public static string GetDebugModeCuixFilePath(string filename)
        {
            // Points to the parent of the installation directory.
            return InstallationInfo.GetInstance().GetInstallationDirectory() + @"\..\" + filename;
        }

        /// <summary>
        /// Returns the path of the Application CUIX file.
        /// </summary>
        /// <returns>Aplication CUIX file path</returns>
        public static string GetCUIXFilePath()
        {
            String strPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Search order: common application data, then Program Files, then the folder above the
            // installation. The last path is returned even if that file is also missing.
            string strCUIX_fullname = Path.Combine(strPath, ApplicationName + @"\" + Application_CUIX_Filename);

            if (!File.Exists(strCUIX_fullname))
            {
                strPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                strCUIX_fullname = Path.Combine(strPath, ApplicationName + @"\" + Application_CUIX_Filename);
                if (!File.Exists(strCUIX_fullname))
                    strCUIX_fullname = GetDebugModeCuixFilePath(Application_CUIX_Filename);
            }

            return strCUIX_fullname;
        }

        /// <summary>
        /// Returns the temporary file path of the application.
        /// </summary>
        /// <param name="FileName">Name of the file that is appended to the application temporary directory.</param>
        public static string GetApplicationTempFilePath(string FileName)
        {
            String strTempAppPath = Path.GetTempPath();
            string strPath = strTempAppPath + "SyviRia";
            try
            {
                if (!Directory.Exists(strPath))
                    Directory.CreateDirectory(strPath);
            }
            catch (Exception)
            {
                // Callers get an empty string, not a path, when the temp folder cannot be created.
                return "";
            }
            return strPath + @"\" + FileName;
        }

        public static void ApplicationTempFilesClear()
        {
            String strTempAppPath = Path.GetTempPath();
            // This must be the same folder that GetApplicationTempFilePath creates.
            string strPath = strTempAppPath + "SyviRia";
            if (Directory.Exists(strPath))
            {
                string[] Files = Directory.GetFiles(strPath);
                foreach (string file in Files)
                {
                    FileInfo fi = new FileInfo(file);
                    // Files still open elsewhere are skipped and left for a later clear.
                    if (!IsFileLocked(fi))
                        File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Tests for a lock by trying an exclusive read-write open. Any IOException, including a
        /// file already gone, counts as locked. Other exception types are not caught here.
        /// </summary>
        private static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                // The test handle is closed at once so it does not itself lock the file for the
                // delete that follows.
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }
    }
}
