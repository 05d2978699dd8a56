// Stand-in for Excel-DNA's integration library (ExcelDna.Integration), which no registry
// serves here: only the members the add-in calls. The host (stubs/ExcelHost) or a test sets
// Application and runs the macro queue, as Excel-DNA does inside Excel.
using System;
using System.Collections.Generic;

namespace ExcelDna.Integration
{
    /// <summary>The add-in's entry point: the host calls AutoOpen after loading it.</summary>
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public static class ExcelDnaUtil
    {
        /// <summary>The Excel application object; the host sets it.</summary>
        public static object Application { get; set; }
    }

    public static class ExcelAsyncUtil
    {
        private static readonly Queue<Action> _macros = new Queue<Action>();

        /// <summary>Queues the action; it runs when the host calls RunQueuedMacros while idle.</summary>
        public static void QueueAsMacro(Action action)
        {
            lock (_macros) _macros.Enqueue(action);
        }

        /// <summary>Runs the queued macros in order, including any they queue; returns how many ran.</summary>
        public static int RunQueuedMacros()
        {
            int n = 0;
            while (true)
            {
                Action next;
                lock (_macros)
                {
                    if (_macros.Count == 0) return n;
                    next = _macros.Dequeue();
                }
                next();
                n++;
            }
        }
    }
}

namespace ExcelDna.Integration.CustomUI
{
    /// <summary>Base class of a ribbon: the host asks it for the customUI XML.</summary>
    public abstract class ExcelRibbon
    {
        public virtual string GetCustomUI(string RibbonID)
        {
            return null;
        }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
        object Context { get; }
    }
}
