/*
 * Builds tree-shaped log entries: each LogItem carries a type, a source location and a message,
 * plus child items held in an observable collection. Create turns an exception into such a tree.
 * It adds one child per inner exception, built recursively, and a StackTrace child with one Frame
 * item per stack frame. The location of the first frame is also copied onto the top item.
 * SubMessages is the serialized list view of the children, since the observable collection is
 * marked JsonIgnore.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Collections.ObjectModel;
using ReactiveUI;
using System;
using System.Text.Json.Serialization;
using Core.Ext;

namespace Core;

public class LogItem : ReactiveObject, ILogItem
{
    public LogType LogType { get; set; } = LogType.Log;
    public DateTime? Timestamp { get; set; }
    public String? Tag { get; set; }
    public String? ModuleName { get; set; }
    public String? FileName { get; set; }
    public String? MethodName { get; set; }
    public int? LineNumber { get; set; }

    public String? Message { get; set; } = "";

    /// <summary>
    /// The getter returns a new list each time, so adding to it does not change the item; the
    /// setter replaces every child.
    /// </summary>
    public List<ILogItem> SubMessages
    {
        get => new List<ILogItem>(SubMessagesObservable);
        set
        {
            SubMessagesObservable.Clear();
            SubMessagesObservable.AddRange(value);
        }
    }

    [JsonIgnore]
    public ObservableCollection<ILogItem> SubMessagesObservable { get; set; } = new();

    public static LogItem Create(Exception e)
    {
        var log = new LogItem(LogType.Exception, e.Message);
        if (e.InnerException != null)
            log.Add(Create(e.InnerException));
        if (e is AggregateException aggEx)
            foreach(var ex in aggEx.InnerExceptions)
                log.Add(Create(ex));

        // File names and line numbers come back only when symbol information can be loaded.
        // Without it, fileName is null and the line number is 0.
        var trace = new StackTrace(e, fNeedFileInfo:true);
        if (trace != null && trace.FrameCount > 0)
        {
            var stack = new LogItem(LogType.StackTrace, "");
            // One timestamp for all frames, taken while the tree is built rather than when the
            // exception was thrown; the top item gets none.
            var timestamp = DateTime.Now;
            for (int i = 0; i < trace.FrameCount; i++)
            {
                var stack_frame = trace.GetFrame(i);
                if (stack_frame == null) continue;

                var method = stack_frame.GetMethod();
                var moduleName = method?.DeclaringType?.Assembly?.GetName()?.Name ?? "Unknown";
                var fileName = Path.GetFileName(stack_frame.GetFileName());
                var methodName = method?.Name ?? "Unknown";

                var size = stack_frame.GetFileLineNumber();
                stack.Add(new LogItem(LogType.Frame, timestamp, moduleName, fileName, methodName, size, stack_frame.ToPrettyString()));
                
                // First frame is at bottom, but it's in this exception itself (not deeper), so we can populate the main log item using it.
                if (i == 0) 
                {
                    log.ModuleName = moduleName;
                    log.FileName = fileName;
                    log.MethodName = methodName;
                    log.LineNumber = size;
                }
            }
            log.Add(stack);
        }
        return log;
    }

    public LogItem() : this(LogType.Log, "")
    {
    }

    public LogItem(LogType logType, string message = "")
    {
        LogType = logType;
        Message = message;
    }

    public LogItem(LogType logType, DateTime? timestamp, string moduleName, string fileName, string methodName, int lineNumber, string message, string? tag = null) : this(logType, message)
    {
        Timestamp = timestamp;
        Tag = tag;
        ModuleName = moduleName;
        FileName = fileName;
        MethodName = methodName;
        LineNumber = lineNumber;
    }

    public void Add(ILogItem message)
    {
        SubMessagesObservable.Add(message);
    }

    public void AddRange(IEnumerable<ILogItem> messages)
    {
        messages.ForEach(m => SubMessagesObservable.Add(m));
    }
}
