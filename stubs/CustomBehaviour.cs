// Stand-in for the host program's SDK assembly, which can't be had here: only the members that
// src/Logger.cs calls, written from those calls. The real host loads the plug-in with its own SDK.
using System;
using System.Collections.Generic;

namespace Itgmbh.Elvis.CustomBehaviour
{
    public interface ICustomProcessPort
    {
        void Open(ICustomProcessPortHost host, object configuration);
        void Close();
        void WriteValue(string address, object value, string processTypeInfo);
        void ReadValue(string address, Type dataType, string processTypeInfo);
    }

    public interface ICustomMediaProcessPort
    {
        void GetContent(string parentId, bool includeFolders, bool includeItems);
    }

    public interface ICustomProcessPortHost
    {
        IElvisProject Project { get; }
        void OnStatusChanged(bool online);
        void ContentAvailable(string parentId, bool includeFolders, bool includeItems, MediaContent[] items);
    }

    public interface IElvisProject
    {
        IElvisLog GetLogger(string name);
    }

    public interface IElvisLog
    {
        void Info(string message);
        void Warn(string message);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }

    public class MediaContent
    {
        public MediaContent(string id, string parentId, bool isFolder, string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
        public IDictionary<string, string> MetaInfo { get; } = new Dictionary<string, string>();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : Attribute
    {
    }
}
