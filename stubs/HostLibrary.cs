// Stand-in for the host program's library (ReflectionStudio.Core, Labs.Filtering): the base of the
// screen, its data set and grid, the tracer, the status events and the busy state. Called members only.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReflectionStudio.Core.Events;

namespace ReflectionStudio.Components.UserControls
{
    public class DocumentBase : UserControl
    {
        public string Title { get; set; }

        public virtual void SetUp(Dictionary<string, object> dicParamater)
        {
        }
    }
}

namespace ReflectionStudio.Core.Database
{
    /// <summary>
    /// The host's typed data set, reduced to the one table that the screen binds and merges into.
    /// </summary>
    public class INTEXDataSet : DataSet
    {
        public INTEXDataSet()
        {
            Tables.Add("ISSUEGREIGE");
        }

        public DataTable ISSUEGREIGE { get { return Tables["ISSUEGREIGE"]; } }
    }
}

namespace Labs.Filtering
{
    public class FilteringDataGrid : DataGrid
    {
    }
}

namespace ReflectionStudio.Core.Events
{
    public enum StatusEventType { START, FINISH }

    public static class Tracer
    {
        public static void Error(string message, Exception ex)
        {
            Trace.TraceError(message + Environment.NewLine + ex);
        }
    }

    public class EventDispatcher
    {
        public static readonly EventDispatcher Instance = new EventDispatcher();

        public void RaiseStatus(string message, StatusEventType type)
        {
            Trace.TraceInformation(type + " " + message);
        }
    }
}

namespace ReflectionStudio.Core.Helpers
{
    /// <summary>
    /// The busy state around a long step: a wait cursor on the element and a status line.
    /// </summary>
    public class LongOperation : IDisposable
    {
        private FrameworkElement element;

        public LongOperation(FrameworkElement element, string message)
        {
            this.element = element;
            element.Cursor = Cursors.Wait;
            EventDispatcher.Instance.RaiseStatus(message, StatusEventType.START);
        }

        public void Dispose()
        {
            element.Cursor = null;
        }
    }
}
