/*
 * Shows an exception's message in a message box titled with the application's name and version.
 */
using SyviRia.BusinessLogic;
using System;
using System.Windows;

namespace SyviRia.UI
{
    public class ErrorHandler
    {
        public ErrorHandler()
        {
        }
        public static void ShowErrorMessage(Exception ex)
        {
            MessageBox.Show(ex.Message, AppConstants.GetApplicationNameVersion());
        }
    }
}
