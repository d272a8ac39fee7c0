// Stand-in for Excel-DNA's ExcelDna.Integration: only the members LorleNia calls.
// Excel and Excel-DNA can't be had on this machine; see README ("Stubs").
using System;

namespace ExcelDna.Integration
{
    /// <summary>An add-in class Excel-DNA creates when the add-in loads (AutoOpen) and unloads (AutoClose).</summary>
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public delegate void ExcelAction();

    public static class ExcelDnaUtil
    {
        private static Excel.ExcelApplication? _application;

        /// <summary>The running Excel: here the in-memory stand-in of Excel.Application.</summary>
        public static dynamic Application => _application ??= new Excel.ExcelApplication();

        /// <summary>Excel's main window; there is none here.</summary>
        public static IntPtr WindowHandle => IntPtr.Zero;

        /// <summary>Path of the loaded .xll: the add-in's folder.</summary>
        public static string XllPath { get; set; } =
            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorleNia-AddIn64.xll");
    }

    public static class ExcelAsyncUtil
    {
        /// <summary>Runs the action as Excel would once it is ready for a macro: here at once, on the caller's thread.</summary>
        public static void QueueAsMacro(ExcelAction action) => action();
    }
}

namespace ExcelDna.Integration.CustomUI
{
    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    /// <summary>Base of an add-in's ribbon: the host reads GetCustomUI and calls the callbacks it names.</summary>
    public abstract class ExcelRibbon
    {
        public virtual string GetCustomUI(string RibbonID) => string.Empty;
    }
}
